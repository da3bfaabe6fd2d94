namespace LorveTor.Business.Spirometry
{
    /// <summary>
    /// Enumerated type for expiratory or insipratory index
    /// </summary>
    public enum ParameterDirection : int
    {
        /// <summary>
        /// Members take implicit values from zero in order, so inserting one shifts every later
        /// value.
        /// </summary>
        Expiratory,
        Inspiratory,
        Undefined
    }
}
