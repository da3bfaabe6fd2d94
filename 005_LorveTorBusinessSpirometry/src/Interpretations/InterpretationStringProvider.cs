/*
 * Turns interpretation results and scheme types into display text by looking up resource keys
 * through an IResourceProvider. GetInterpretation maps each InterpretationType to a key, and
 * GetSource maps each scheme type to a key that names the scheme. The text returned depends on the
 * resources behind the provider given to the constructor.
 */
#region using

using LorveTor.Common;

#endregion

namespace LorveTor.Business.Spirometry.Interpretations
{
    public class InterpretationStringProvider
    {
        /// <summary>
        /// Used by both methods; the constructor does not check it for null, so a null provider
        /// fails at the first lookup.
        /// </summary>
        private readonly IResourceProvider rp;

        public InterpretationStringProvider(IResourceProvider rp)
        {
            this.rp = rp;
        }

        /// <summary>
        /// From None through PossibleRestriction the key is "Interpretation" plus the enum name;
        /// from Stage1MildObstruction on, the key is the enum name itself. A new InterpretationType
        /// needs a case here and a resource entry, otherwise it shows the None text.
        /// </summary>
        public string GetInterpretation(InterpretationType i)
        {
            switch (i)
            {
                // Same key as the fallback at the end, so None and any unmatched value read alike.
                case    InterpretationType.None:
                    return rp.GetString("InterpretationNone");

                // Set by the schemes when age or height falls outside the ranges of the patient's
                // normal-value set.
                case    InterpretationType.VitalStatisticsOutOfRange:
                    return rp.GetString("InterpretationVitalStatisticsOutOfRange");

                case    InterpretationType.ThreeOrMoreGoodBlowsRequired:
                    return rp.GetString("InterpretationThreeOrMoreGoodBlowsRequired");

                // Set by the schemes for an unknown normal-value set or missing predicted or
                // measured values.
                case    InterpretationType.NotEnoughInformation:
                    return rp.GetString("InterpretationNotEnoughInformation");

                // Produced by both Ats2005 and Nice2010 when no defect is found.
                case    InterpretationType.NormalSpirometry:
                    return rp.GetString("InterpretationNormalSpirometry");

                // The five restriction grades produced by Ats2005's CalculateRestrictionLevel.
                case    InterpretationType.MildRestriction:
                    return rp.GetString("InterpretationMildRestriction");

                case    InterpretationType.ModerateRestriction:
                    return rp.GetString("InterpretationModerateRestriction");

                case    InterpretationType.ModerateSevereRestriction:
                    return rp.GetString("InterpretationModerateSevereRestriction");

                case    InterpretationType.SevereRestriction:
                    return rp.GetString("InterpretationSevereRestriction");

                case    InterpretationType.VerySevereRestriction:
                    return rp.GetString("InterpretationVerySevereRestriction");

                // The five obstruction grades produced by Ats2005's CalculateObstructionLevel.
                case    InterpretationType.MildObstruction:
                    return rp.GetString("InterpretationMildObstruction");

                case    InterpretationType.ModerateObstruction:
                    return rp.GetString("InterpretationModerateObstruction");

                case    InterpretationType.ModerateSevereObstruction:
                    return rp.GetString("InterpretationModerateSevereObstruction");

                case    InterpretationType.SevereObstruction:
                    return rp.GetString("InterpretationSevereObstruction");

                case    InterpretationType.VerySevereObstruction:
                    return rp.GetString("InterpretationVerySevereObstruction");

                // Nice2010 gives this when FEV1/VC is at least 70% but VC is below 80% of
                // predicted.
                case    InterpretationType.PossibleRestriction:
                    return rp.GetString("InterpretationPossibleRestriction");

                // Nice2010's obstruction stages, graded on FEV1 as a percentage of predicted; the
                // keys have no "Interpretation" prefix.
                case    InterpretationType.Stage1MildObstruction:
                    return rp.GetString("Stage1MildObstruction");

                case    InterpretationType.Stage2ModerateObstruction:
                    return rp.GetString("Stage2ModerateObstruction");

                case    InterpretationType.Stage3SevereObstruction:
                    return rp.GetString("Stage3SevereObstruction");

                case    InterpretationType.Stage4VerySevereObstruction:
                    return rp.GetString("Stage4VerySevereObstruction");

                case    InterpretationType.Obstruction:
                    return rp.GetString("Obstruction");

                case    InterpretationType.MixedDefect:
                    return rp.GetString("MixedDefect");

                // Nice2010's combined stages, used when FEV1/VC is below 70% and VC is below 80%
                // of predicted.
                case    InterpretationType.Stage1MildObstructionRestriction:
                    return rp.GetString("Stage1MildObstructionRestriction");

                case    InterpretationType.Stage2ModerateObstructionRestriction:
                    return rp.GetString("Stage2ModerateObstructionRestriction");

                case    InterpretationType.Stage3SevereObstructionRestriction:
                    return rp.GetString("Stage3SevereObstructionRestriction");

                case    InterpretationType.Stage4VerySevereObstructionRestriction:
                    return rp.GetString("Stage4VerySevereObstructionRestriction");

                // Artp results: a normal value plus five stages each for obstruction, restriction
                // and both combined, keyed by enum name.
                case    InterpretationType.ArtpNormal:
                    return rp.GetString("ArtpNormal");

                case    InterpretationType.ArtpStage1MildObstruction:
                    return rp.GetString("ArtpStage1MildObstruction");

                case    InterpretationType.ArtpStage2ModerateObstruction:
                    return rp.GetString("ArtpStage2ModerateObstruction");

                case    InterpretationType.ArtpStage3ModeratelySevereObstruction:
                    return rp.GetString("ArtpStage3ModeratelySevereObstruction");

                case    InterpretationType.ArtpStage4SevereObstruction:
                    return rp.GetString("ArtpStage4SevereObstruction");

                case    InterpretationType.ArtpStage5VerySevereObstruction:
                    return rp.GetString("ArtpStage5VerySevereObstruction");

                case    InterpretationType.ArtpStage1MildRestriction:
                    return rp.GetString("ArtpStage1MildRestriction");

                case    InterpretationType.ArtpStage2ModerateRestriction:
                    return rp.GetString("ArtpStage2ModerateRestriction");

                case    InterpretationType.ArtpStage3ModeratelySevereRestriction:
                    return rp.GetString("ArtpStage3ModeratelySevereRestriction");

                case    InterpretationType.ArtpStage4SevereRestriction:
                    return rp.GetString("ArtpStage4SevereRestriction");

                case    InterpretationType.ArtpStage5VerySevereRestriction:
                    return rp.GetString("ArtpStage5VerySevereRestriction");

                case    InterpretationType.ArtpStage1MildObstructionRestriction:
                    return rp.GetString("ArtpStage1MildObstructionRestriction");

                case    InterpretationType.ArtpStage2ModerateObstructionRestriction:
                    return rp.GetString("ArtpStage2ModerateObstructionRestriction");

                case    InterpretationType.ArtpStage3ModeratelySevereObstructionRestriction:
                    return rp.GetString("ArtpStage3ModeratelySevereObstructionRestriction");

                case    InterpretationType.ArtpStage4SevereObstructionRestriction:
                    return rp.GetString("ArtpStage4SevereObstructionRestriction");

                case    InterpretationType.ArtpStage5VerySevereObstructionRestriction:
                    return rp.GetString("ArtpStage5VerySevereObstructionRestriction");

                // The only value NoInterpretationScheme produces.
                case    InterpretationType.InterpretationDisabled:
                    return rp.GetString("InterpretationDisabled");
            }
            // Values with no case fall back to the None text rather than throwing.
            return rp.GetString("InterpretationNone");
        }

        /// <summary>
        /// Returns the text naming the scheme that produced a result.
        /// </summary>
        public string GetSource(InterpretationSchemeType schemeType)
        {
            switch (schemeType)
            {
                case InterpretationSchemeType.Ats2005:
                    return rp.GetString("InterpretationAts2005");

                case InterpretationSchemeType.Ats2021:
                    return rp.GetString("InterpretationAts2021");

                case InterpretationSchemeType.Nice2010:
                    return rp.GetString("InterpretationNice2010");

                case InterpretationSchemeType.Artp:
                    return rp.GetString("InterpretationArtp");

                case InterpretationSchemeType.None:
                    return rp.GetString("InterpretationNone");
            }
            // Unlike GetInterpretation, an unknown scheme gives a fixed literal that does not come
            // from the resources.
            return "??";
        }
    }
}
