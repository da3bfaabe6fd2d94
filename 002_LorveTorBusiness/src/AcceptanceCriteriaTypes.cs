namespace LorveTor.Business
{
    /// <summary>
    /// Names of the acceptance rule sets a test can be judged by. PreTestQC is a former rule set
    /// that older settings files may still name; start-up replaces it by ATSERS2019.
    /// </summary>
    public enum AcceptanceCriteriaTypes
    {
        ATSERS, BTS, Custom, ARTP, ATSERS2019, PreTestQC
    }
}
