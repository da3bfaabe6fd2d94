namespace LorveTor.Business.Spirometry.Interpretations
{
    /// <summary>
    /// Interface for classes providing auto-interpretation schemes based on Spirometry Examinations.
    /// </summary>
    public interface IInterpretationScheme
    {
        /// <summary>
        /// Gets the type of Interpretation Scheme this class implements.
        /// </summary>
        InterpretationSchemeType SchemeType { get; }

        /// <summary>
        /// Calculates the interpretation (if any) for a specific stage of a Spirometry examination.
        /// </summary>
        /// <param name="exam">Examination to use in the calculation.</param>
        /// <param name="stage">Stage (0=Baseline or 1..4=Post-BD) of the examination to use.</param>
        /// <returns>Interpretation of the vital statistics for the stage.</returns>
        Interpretation CalculateInterpretationForStage(SpirometryExamination exam, int stage);
    }
}
