/*
 * Used when interpretation is switched off: every stage yields InterpretationDisabled, and the
 * examination and patient are never read.
 */
namespace LorveTor.Business.Spirometry.Interpretations.None
{
    public class NoInterpretationScheme : IInterpretationScheme
    {
        public InterpretationSchemeType SchemeType
        {
            get { return InterpretationSchemeType.None; }
        }

        public Interpretation CalculateInterpretationForStage(SpirometryExamination exam, int stage)
        {
            // The initializer replaces the None passed to the constructor.
            var i = new Interpretation(InterpretationSchemeType.None, InterpretationType.None, stage)
                        {
                            Value = InterpretationType.InterpretationDisabled
                        };
            return i;
        }
    }
}
