namespace LorveTor.Business.Spirometry.Best
{
    /// <summary>
    /// Same members and order as ForcedBestTestType; keep the two in step when adding or
    /// reordering.
    /// </summary>
    public enum ForcedBestCriteria
    {
        None,
        /// <summary>FEV 1 and FVC</summary>
        Fev1AndFvc,
        /// <summary>FVC only</summary>
        Fvc,
        /// <summary>FEV 1 only</summary>
        Fev1,
        /// <summary>PEF only</summary>
        Pef,
        /// <summary>FEV 1 and/or FVC in individual measurements</summary>
        IndividualBest,
        /// <summary>Operator selected</summary>
        UserBest
    }
}
