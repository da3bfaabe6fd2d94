
namespace LorveTor.Business.Spirometry.Quality.QualityDetectors
{
    /// <summary>
    /// Interface for performing a quality check against a spirometry examination.
    /// </summary>
    public interface IQualityDetector
    {
        /// <summary>
        /// Performs a quality check against an examination.
        /// </summary>
        /// <param name="exam">Examination to use to check.</param>
        /// <param name="forcedTest">Forced test to check.</param>
        /// <returns>True if the flag is to be set, false otherwise.</returns>
        bool PerformCheck(IExamination exam, SpirometryForcedTest forcedTest);

        /// <summary>
        /// Gets the quality flag which this class is a detector for.
        /// </summary>
        /// <returns>Quality flag for detector</returns>
        uint GetFlag();
    }
}
