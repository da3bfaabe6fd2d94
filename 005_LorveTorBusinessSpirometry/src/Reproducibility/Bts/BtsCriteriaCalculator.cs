/*
 * Supplies BTS reproducibility tolerances and a minimum of three good tests to the
 * ReproducibilityCriteria base class. The FVC, FEV1 and VC tolerances each take the larger of 0.1
 * and 5 percent of the largest measured value. The PEF and VC-FVC difference tolerances are 0 and
 * the flow unit label is empty.
 */
using System;
using System.Text;

namespace LorveTor.Business.Spirometry.Reproducibility.Bts
{
    public class BtsCriteriaCalculator : ReproducibilityCriteria
    {
        protected LorveTor.Common.IResourceProvider rp = null;
        
        private const int minGoodTests = 3;

        public BtsCriteriaCalculator(LorveTor.Common.IResourceProvider resProv)
        {
            this.rp = resProv;
        }
        
        public override int MinimumGoodTests
        {
            get { return minGoodTests; }
        }

        public override LorveTor.Business.AcceptanceCriteriaTypes Type 
        { 
            get { return LorveTor.Business.AcceptanceCriteriaTypes.BTS;} 
        }

        protected override float GetFvcTolerance()         
        {
            float tol1 = 0.1F;
            // E.g. MaxFvc 3.0 gives 0.15, while MaxFvc 1.5 gives 0.075 and so keeps 0.1; the
            // switch point is 2.0.
            float tol2 = MaxFvc * 0.05F;
            if (tol2 > tol1) 
            { 
                tol1 = tol2; 
            }
            return tol1;
        }
        protected override float GetFev1Tolerance()         
        {
            float tol1 = 0.1F;
            // Same rule applied to MaxFev1.
            float tol2 = MaxFev1 * 0.05F;
            if (tol2 > tol1) 
            { 
                tol1 = tol2; 
            }
            return tol1;
        }
        protected override float GetVcTolerance()         
        {
            float tol1 = 0.1F;
            // Same rule applied to MaxVc, e.g. MaxVc 4.0 gives 0.2.
            float tol2 = MaxVc * 0.05F;
            if (tol2 > tol1) 
            { 
                tol1 = tol2; 
            }
            return tol1;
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
