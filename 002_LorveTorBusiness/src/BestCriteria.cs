namespace LorveTor.Business
{
    /// <summary>
    /// How a test was chosen as best. None is the default (0).
    /// </summary>
    public enum BestCriteria
    {
        None,
        Fev1AndFvc,
        Fvc,
        Fev1,
        Pef,
        /// <summary>
        /// The best test is selected by the instrument depending on the norms configuration
        /// </summary>
        IndividualBest,
        /// <summary>
        /// The best test is SELECTED_BY the medical operator
        /// </summary>
        UserBest,
        /// <summary>
        /// Relaxed measurement best values
        /// </summary>
        RelaxBest,
    }
}
