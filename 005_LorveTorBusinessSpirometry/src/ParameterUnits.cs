namespace LorveTor.Business.Spirometry
{
    /// <summary>
    /// Enumerated type for units used
    /// </summary>
    public enum ParameterUnits
    {
        /// <summary>
        /// Volume and Flow carry no unit suffix; FlowLpm is the per-minute variant of Flow.
        /// </summary>
        Volume,
        Flow,
        Percentage,
        Time,
        FlowLpm,
        FreqPerMin,
        FreqPerSec,
        AgeInYears
    }
}
