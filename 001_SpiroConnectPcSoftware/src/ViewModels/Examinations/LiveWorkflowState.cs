namespace SpiroConnectPcSoftware.ViewModels.Examinations
{
    /// <summary>
    /// Workflow state of the live examination process.
    /// </summary>
    public enum LiveWorkflowState
    {
        /// <summary>
        /// Examination started but not yet performing a blow
        /// </summary>
        Normal,

        /// <summary>
        /// A live blow is actually underway.
        /// </summary>
        PerformingLiveBlow,

        /// <summary>
        /// The performed blow has finished and is being displayed on screen.
        /// </summary>
        ReviewingResults,

        /// <summary>
        /// The last blow was rejected and a repeat is required.
        /// </summary>
        RejectedLastBlow
    }
}
