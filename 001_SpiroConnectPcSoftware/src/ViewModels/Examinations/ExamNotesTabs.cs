namespace SpiroConnectPcSoftware.ViewModels.Examinations
{
    /// <summary>
    /// Tabs of the examination review, as indexes for ExaminationReviewViewModel.SelectedExamTab.
    /// </summary>
    public enum ExamNotesTabs
    {
        /// <summary>
        /// The tab showing the tests and their results.
        /// </summary>
        Data = 0,

        /// <summary>
        /// The tab showing the examination notes.
        /// </summary>
        Notes = 1
    }
}
