/*
 * Supplies ARTP reproducibility tolerances, a minimum of three good tests and translated text to
 * the ReproducibilityCriteria base class. The FVC and FEV1 tolerances tighten when the largest FVC
 * is under 1.0. The PEF tolerance depends on the flow unit passed in at construction, together
 * with its label.
 */
using System;
using System.Text;

using LorveTor.Business.Spirometry.Settings;

namespace LorveTor.Business.Spirometry.Reproducibility.Artp
{
    public class ArtpCriteriaCalculator : ReproducibilityCriteria
    {
        public readonly LorveTor.Business.Spirometry.Settings.FlowUnit flowUnits;

        /// <summary>
        /// Returned as-is by GetFlowUnitString; the constructor does not compare it with flowUnits.
        /// </summary>
        public readonly string flowUnitString = "";

        protected LorveTor.Common.IResourceProvider rp = null;

        private const int minGoodTests = 3;

        public ArtpCriteriaCalculator(LorveTor.Business.Spirometry.Settings.FlowUnit flowunit, string flowunitstring, LorveTor.Common.IResourceProvider resProv)
        {
            flowUnits = flowunit;
            flowUnitString = flowunitstring;
            rp = resProv;
        }

        public override int MinimumGoodTests
        {
            get { return minGoodTests; }
        }

        public override LorveTor.Business.AcceptanceCriteriaTypes Type 
        { 
            get { return LorveTor.Business.AcceptanceCriteriaTypes.ARTP;} 
        }

        protected override float GetFvcTolerance()         
        {
            float tol1 = 0.15F;
            // E.g. MaxFvc 0.8 gives 0.1, while MaxFvc 2.5 gives 0.15.
            if (MaxFvc < 1.0) { tol1 = 0.1F; }
            return tol1;
        }
        
        protected override float GetFev1Tolerance()         
        {
            float tol1 = 0.15F;
            // Keyed on MaxFvc, not on the FEV1 maximum, so the FEV1 and FVC tolerances switch
            // together.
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
            // Used for every flow unit except Lpm; 0.67 times 60 is about 40, the value used for
            // Lpm.
            float tol1 = 0.67F;   //! 40 L/m
            if (flowUnits == FlowUnit.Lpm) 
            { 
                tol1 = 40F;  
            }
            return tol1;
        }
        
        protected override float GetVcFvcDiffTolerance() 
        { 
            return 0.15F; 
        }
        
        protected override string GetFlowUnitString() 
        { 
            return flowUnitString; 
        }
        
        protected override string GetTranslation(string instring) 
        {
            // Looks the key up through the resource provider stored by the constructor, which
            // stores whatever is passed.
            return rp.GetString(instring); 
        }
    }
}
