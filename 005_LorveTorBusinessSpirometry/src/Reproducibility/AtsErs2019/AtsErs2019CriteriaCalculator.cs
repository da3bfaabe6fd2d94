/*
 * Supplies ATS/ERS 2019 reproducibility tolerances to the ReproducibilityCriteria base class,
 * varying them with the patient age fixed at construction. Patients aged 6 or under get tolerances
 * tied to 10 percent of the largest measured value. The PEF and VC-FVC difference tolerances are
 * 0.
 */
using System;
using System.Text;

namespace LorveTor.Business.Spirometry.Reproducibility.AtsErs2019
{
    public class AtsErs2019CriteriaCalculator : ReproducibilityCriteria
    {
        /// <summary>
        /// Read by the FVC, FEV1 and VC tolerance methods; another patient's age needs a new
        /// instance.
        /// </summary>
        private readonly ushort _patAge;

        protected LorveTor.Common.IResourceProvider rp = null;

        private const int minGoodTests = 3;

        public AtsErs2019CriteriaCalculator(ushort patAge, LorveTor.Common.IResourceProvider resProv)
        {
            _patAge = patAge;
            rp = resProv;
        }
        
        public override int MinimumGoodTests
        {
            get { return minGoodTests; }
        }

        public override LorveTor.Business.AcceptanceCriteriaTypes Type 
        { 
            get { return LorveTor.Business.AcceptanceCriteriaTypes.ATSERS2019;} 
        }

        protected override float GetFvcTolerance()         
        {
            double fvc = 0.15F;
            // At age 6 or under the tolerance is the larger of 0.1 and 10% of MaxFvc, e.g. MaxFvc
            // 1.4 gives 0.14; older patients get 0.15.
            if (_patAge <= 6)
            {
                fvc = 0.1F;
                if (MaxFvc * 0.1 > 0.1F)
                {
                    fvc = MaxFvc * 0.1;
                }
            }
            return (float)fvc;
        }
        
        protected override float GetFev1Tolerance()         
        {
            double fev1 = 0.15F;
            // Same rule applied to MaxFev1, e.g. MaxFev1 0.8 at age 5 gives 0.1.
            if (_patAge <= 6)
            {
                fev1 = 0.1F;
                if (MaxFev1 * 0.1 > 0.1F)
                {
                    fev1 = MaxFev1 * 0.1;
                }
            }
            return (float)fev1;
        }
        
        protected override float GetVcTolerance()         
        {
            double vc = 0.15F;
            // VC takes the smaller of 0.15 and 10% of MaxVc, e.g. MaxVc 1.2 gives 0.12.
            if (MaxVc * 0.1 < 0.15F)
            {
                vc = MaxVc * 0.1;
            }
            // At age 6 or under the result above is replaced by the smaller of 0.1 and 10% of
            // MaxVc, e.g. MaxVc 0.8 gives 0.08.
            if (_patAge <= 6)
            {
                vc = 0.1F;
                if (MaxVc * 0.1 < 0.1F)
                {
                    vc = MaxVc * 0.1;
                }
            }
            return (float)vc;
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
