namespace SpiroConnectPcSoftware.ViewModels.Tests
{
    /// <summary>
    /// Stage of a test within an examination, as stored in ITest.Stage: the baseline test and the
    /// two post-bronchodilator stages.
    /// </summary>
    public enum TestStage
    {
        /// <summary>
        /// Baseline (pre-bronchodilator) stage, stage 0.
        /// </summary>
        BaseLine = 0,

        /// <summary>
        /// First post-bronchodilator stage, stage 1.
        /// </summary>
        Post1 = 1,

        /// <summary>
        /// Second post-bronchodilator stage, stage 2.
        /// </summary>
        Post2 = 2
    }
}
