/*
 * Builds labels for a test's type, stage and best-test marker from resource strings. The richer
 * methods start from GetTestStageString or GetTestTypeString and then append at most one best tag.
 */
using System.Text;

namespace LorveTor.Business.Spirometry.Display
{
    public class TestFormatter
    {
        private readonly LorveTor.Common.IResourceProvider rp;

        public TestFormatter(LorveTor.Common.IResourceProvider rp)
        {
            this.rp = rp;
        }
        
        public string GetTestStageString(int iStage)
        {
            string buffer;
            // Stage 0 gets the base label; any other stage gets the post label followed by its
            // number.
            if (iStage == 0)
            {
                buffer = rp.GetString("Base");
            }
            else
            {
                // The stage is both appended and passed to string.Format, so a {0} placeholder in
                // the resource text also receives it; e.g. stage 2 yields the resource text, a
                // space and 2.
                buffer = string.Format(rp.GetString("PostBd") + " " + iStage, iStage);
            }
            return buffer;
        }
        
        public string GetTestStageString(int iStage, bool isBest, bool isUserBest, bool isIndBest)
        {
            string buffer = GetTestStageString(iStage);
            // Only one tag is added: user best wins over individual best, which wins over plain
            // best.
            if (isUserBest)
            {
                buffer += " " + rp.GetString("BestTypeUser");
            }
            else if (isIndBest)
            {
                buffer += " " + rp.GetString("BestTypeIndividual");
            }
            else if (isBest)
            {
                buffer += " " + rp.GetString("BestTypeNormalBrackets");
            }
            return buffer;
        }
        
        public string GetTestTypeString(TestType type)
        {
            string buffer;
            // Every type other than ForcedSpirometry gets the relaxed label.
            if (type == TestType.ForcedSpirometry)
            {
                buffer = rp.GetString("TestTypeForced");
            }
            else
            {
                buffer = string.Format(rp.GetString("TestTypeRelaxed"));
            }
            return buffer;
        }
        
        public string GetTestTypeAndStageString(TestType type, int iStage, bool isBest, bool isUserBest, bool isIndBest)
        {
            string buffer = GetTestTypeString(type);
            // Uses the one-argument stage overload, so the best tag below is appended only once.
            buffer += " " + GetTestStageString(iStage);
            if (isUserBest)
            {   
                buffer += " " + rp.GetString("BestTypeUser");
            }
            else if (isIndBest)
            {
                buffer += " " + rp.GetString("BestTypeIndividual");
            }
            else if (isBest)
            {
                buffer += " " + rp.GetString("BestTypeNormalBrackets");
            }
            return buffer;
        }
    }
}
