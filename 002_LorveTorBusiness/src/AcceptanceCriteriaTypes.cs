namespace LorveTor.Business
{
    /// <summary>
    /// Names of the acceptance rule sets a test can be judged by.
    /// </summary>
    public enum AcceptanceCriteriaTypes
    {
        ATSERS, BTS, Custom, ARTP, ATSERS2019
    }
}
