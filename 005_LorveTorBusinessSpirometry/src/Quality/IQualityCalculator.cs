using LorveTor.Business.Spirometry.Quality.QualityDetectors;

namespace LorveTor.Business.Spirometry.Quality
{
    /// <summary>
    /// Provides a way of calculated the quality flags of a forced exhalation.
    /// </summary>
    public interface IQualityCalculator
    {
        /// <summary>
        /// Adds a detector to the calculator.
        /// </summary>
        /// <param name="qualityDetector">Quality flag detector</param>
        void AddDetector(IQualityDetector qualityDetector);

        /// <summary>
        /// Calculates the quality flags for a spirometric forced test.
        /// </summary>
        /// <param name="test">Test to calculate flags against.</param>
        /// <returns>32-bit mask indicating the quality flags found.</returns>
        uint Calculate(SpirometryForcedTest test);
    }
}
