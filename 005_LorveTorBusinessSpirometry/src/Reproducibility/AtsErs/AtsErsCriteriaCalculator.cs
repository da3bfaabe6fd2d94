/*
 * Supplies ATS/ERS reproducibility tolerances and a minimum of three good tests to the
 * ReproducibilityCriteria base class, with text looked up through the stored resource provider.
 * Only FVC, FEV1 and VC get nonzero tolerances; the PEF and VC-FVC difference tolerances are 0 and
 * the flow unit label is empty.
 */
using System;
using System.Text;

namespace LorveTor.Business.Spirometry.Reproducibility.AtsErs
{
    public class AtsErsCriteriaCalculator : ReproducibilityCriteria
    {
        protected LorveTor.Common.IResourceProvider rp = null;

        private const int minGoodTests = 3;

        public AtsErsCriteriaCalculator(LorveTor.Common.IResourceProvider resProv)
        {
            this.rp = resProv;
        }

        public override int MinimumGoodTests
        {
            get { return minGoodTests; }
        }

        public override LorveTor.Business.AcceptanceCriteriaTypes Type 
        { 
            get { return LorveTor.Business.AcceptanceCriteriaTypes.ATSERS;} 
        }

        protected override float GetFvcTolerance()         
        {
            float tol1 = 0.15F;
            // A largest FVC under 1.0 tightens the tolerance from 0.15 to 0.1, e.g. 0.9 gives 0.1.
            if (MaxFvc < 1.0) { tol1 = 0.1F; }
            return tol1;
        }
        
        protected override float GetFev1Tolerance()         
        {
            float tol1 = 0.15F;
            // Also keyed on MaxFvc, so the FEV1 and FVC tolerances change at the same point.
            if (MaxFvc < 1.0) { tol1 = 0.1F; }
            return tol1;
        }
        
        protected override float GetVcTolerance()         
        {
            float tol1 = 0.15F;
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
