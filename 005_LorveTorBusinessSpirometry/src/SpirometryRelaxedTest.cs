/*
 * A spirometry test whose constructor marks it as relaxed.
 */
namespace LorveTor.Business.Spirometry
{
    public class SpirometryRelaxedTest : SpirometryTest
    {
        public SpirometryRelaxedTest()
        {
            Type = TestType.RelaxedSpirometry;
        }
    }
}
