namespace LorveTor.Business.Spirometry.Interpretations
{
    /// <summary>
    /// Enumerated type of auto-interpretation schemes.
    /// </summary>
    public enum InterpretationSchemeType
    {
        /// <summary>
        /// Unknown and None are separate values; Ats2021 was appended after None, so order does not
        /// follow age of the scheme.
        /// </summary>
        Unknown,
        Ats2005,
        Nice2010,
        Artp,
        None,
        Ats2021
    }
}
