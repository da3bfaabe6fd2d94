namespace LorveTor.Business.Spirometry
{
    /// <summary>
    /// Enumerated type for forced or vital statistics
    /// </summary>
    public enum ParameterType : int
    {
        /// <summary>
        /// Forced covers the blown-out tests, Relaxed the slow vital capacity tests.
        /// </summary>
        Forced,
        Relaxed
    }
}
