/*
 * Picks the reproducibility criteria calculator for the chosen acceptance criteria set, passing
 * each one only the inputs it takes.
 */
using System;
using LorveTor.Business.Spirometry.Reproducibility.Artp;
using LorveTor.Business.Spirometry.Reproducibility.AtsErs2019;
using LorveTor.Business.Spirometry.Reproducibility.Bts;
using LorveTor.Business.Spirometry.Reproducibility.Custom;
using LorveTor.Business.Spirometry.Settings;
using LorveTor.Common;

namespace LorveTor.Business.Spirometry.Reproducibility
{
    public class ReproducibilityCriteriaFactory
    {
        public ReproducibilityCriteria Create(
            AcceptanceCriteriaTypes type,
            CustomCriteriaSettings customCriteriaSettings,
            ushort patAge,
            FlowUnit flowunit,
            string flowUnitString,
            IResourceProvider resProv)
        {
            switch (type)
            {
                // ATSERS and ATSERS2019 both get the 2019 calculator, which is the only one given
                // the patient age.
                case AcceptanceCriteriaTypes.ATSERS:
                case AcceptanceCriteriaTypes.ATSERS2019:
                    return new AtsErs2019CriteriaCalculator(patAge, resProv);
                case AcceptanceCriteriaTypes.BTS:
                    return new BtsCriteriaCalculator(resProv);
                // customCriteriaSettings is used only here, and the flow unit and its string only
                // in the ARTP case.
                case AcceptanceCriteriaTypes.Custom:
                    return new CustomCriteriaCalculator(customCriteriaSettings, resProv);
                case AcceptanceCriteriaTypes.ARTP:
                    return new ArtpCriteriaCalculator(flowunit, flowUnitString, resProv);
                // Any other enum value throws ArgumentOutOfRangeException naming the type
                // argument.
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }
}
