/*
 * Holds one interpretation result: the scheme that produced it, the interpretation value and an
 * integer stage. The constructor sets all three, and each stays publicly settable afterwards.
 */
namespace LorveTor.Business.Spirometry.Interpretations
{
    #region Interpretations
    /// <summary>
    /// Interpretation
    /// </summary>
    public class Interpretation
    {
        public Interpretation(InterpretationSchemeType schemeType, InterpretationType value, int stage)
        {
            SchemeType = schemeType;
            Value = value;
            Stage = stage;
        }
        public InterpretationSchemeType SchemeType { get; set; }
        public int Stage { get; set; }
        public InterpretationType Value { get; set; }
    }
    #endregion
}
