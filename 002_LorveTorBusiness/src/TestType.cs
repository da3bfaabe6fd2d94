/*
 * Kind of spirometry a test records; a new Test holds Unknown, the zero value.
 */
namespace LorveTor.Business
{
    public enum TestType
    {
        Unknown,
        ForcedSpirometry,
        RelaxedSpirometry,
    }
}
