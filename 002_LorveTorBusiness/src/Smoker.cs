/*
 * Smoking status; Unspecified, the zero value, is what a new Patient holds.
 */
namespace LorveTor.Business
{
    public enum Smoker
    {
        Unspecified,
        NonSmoker,
        ExSmoker,
        LightSmoker,
        HeavySmoker,
        NotProvided
    }
}
