namespace LorveTor.Business.Spirometry.Quality
{
    /// <summary>
    /// Provides a translated string representation of a quality flags bitmask.
    /// </summary>
    public interface IQualityStringProvider
    {
        /// <summary>
        /// Gets a string representation of quality flags bitmask.
        /// </summary>
        /// <param name="qualityFlags">Quality flags to get string for.</param>
        /// <returns>Quality flags represented as a tick-separated string.</returns>
        string GetString(uint qualityFlags);
    }
}
