/*
 * Supplies user-configured reproducibility tolerances to the ReproducibilityCriteria base class.
 * They come from a CustomCriteriaSettings object held by reference, so changes to that object show
 * up in later calls. The minimum number of good tests comes from the same settings, and the PEF
 * and VC-FVC difference tolerances are 0.
 */
using System;
using System.Text;

namespace LorveTor.Business.Spirometry.Reproducibility.Custom
{
    public class CustomCriteriaCalculator : ReproducibilityCriteria
    {
        readonly CustomCriteriaSettings customCriteriaSettings;

        protected LorveTor.Common.IResourceProvider rp = null;

        public CustomCriteriaCalculator(CustomCriteriaSettings customCriteriaSettings, LorveTor.Common.IResourceProvider resProv)
        {
            this.customCriteriaSettings = customCriteriaSettings;
            this.rp = resProv;
        }

        public override LorveTor.Business.AcceptanceCriteriaTypes Type 
        { 
            get { return LorveTor.Business.AcceptanceCriteriaTypes.Custom; } 
        }

        public override int MinimumGoodTests
        {
            // Returns NumberOfTests unchanged, so a setting of 0 is passed straight through.
            get { return customCriteriaSettings.NumberOfTests; }
        }
        protected override float GetFvcTolerance()
        {
            float tol = customCriteriaSettings.Tolerance;
            // Dividing by 1000 puts the fixed part on the same scale as the other calculators'
            // tolerances, e.g. the default 150 becomes 0.15.
            tol /= 1000.0F;
            // The result is the larger of the fixed part and the percentage part, e.g. the
            // defaults with MaxFvc 4.0 give 0.2 rather than 0.15.
            float tol2 = MaxFvc * customCriteriaSettings.TolerancePercentage / 100.0F;
            if (tol2 > tol) 
            { 
                tol = tol2; 
            }
            return tol;
        }
        
        protected override float GetFev1Tolerance()         
        {
            float tol = customCriteriaSettings.Tolerance;
            tol /= 1000.0F;
            // Same rule applied to MaxFev1.
            float tol2 = MaxFev1 * customCriteriaSettings.TolerancePercentage / 100.0F;
            if (tol2 > tol)
            { 
                tol = tol2; 
            }
            return tol;
        }
        protected override float GetVcTolerance()         
        {
            float tol = customCriteriaSettings.Tolerance;
            tol /= 1000.0F;
            // Same rule applied to MaxVc.
            float tol2 = MaxVc * customCriteriaSettings.TolerancePercentage / 100.0F;
            if (tol2 > tol) 
            { 
                tol = tol2; 
            }
            return tol;
        }
        protected override float GetPefTolerance()         
        {
            return 0;
        }
        protected override float GetVcFvcDiffTolerance() 
        { 
            return 0; 
        }
        protected override string GetFlowUnitString() 
        { 
            return ""; 
        }
        protected override string GetTranslation(string instring) 
        {
            return rp.GetString(instring); 
        }
    }
}
