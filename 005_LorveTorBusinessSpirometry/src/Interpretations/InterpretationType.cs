/*
 * Lists every summary interpretation outcome in one flat enum: status outcomes, graded restriction
 * and obstruction, staged and mixed grades, then an Artp-prefixed set.
 */
namespace LorveTor.Business.Spirometry.Interpretations
{
    /// <summary>
    /// Enumerated type for overall summary interpretation for a Spirometry examination.
    /// </summary>
    public enum InterpretationType
    {
        /// <summary>
        /// Values are implicit and count up from 0 here, so inserting a member shifts every later
        /// value.
        /// </summary>
        None,
        /// <summary>
        /// Values 1 to 3 name conditions rather than a severity grade.
        /// </summary>
        ThreeOrMoreGoodBlowsRequired,
        VitalStatisticsOutOfRange,
        NotEnoughInformation,
        /// <summary>
        /// NormalSpirometry is value 4; the graded members start after it.
        /// </summary>
        NormalSpirometry,
        MildRestriction,
        ModerateRestriction,
        ModerateSevereRestriction,
        SevereRestriction,
        VerySevereRestriction,
        MildObstruction,
        ModerateObstruction,
        ModerateSevereObstruction,
        SevereObstruction,
        VerySevereObstruction,
        PossibleRestriction,
        Stage1MildObstruction,
        Stage2ModerateObstruction,
        Stage3SevereObstruction,
        Stage4VerySevereObstruction,
        Obstruction,
        MixedDefect,
        Stage1MildObstructionRestriction,
        Stage2ModerateObstructionRestriction,
        Stage3SevereObstructionRestriction,
        Stage4VerySevereObstructionRestriction,
        /// <summary>
        /// The Artp members start at 26 with ArtpNormal, and each Artp scale has five stages where
        /// the unprefixed staged set has four.
        /// </summary>
        ArtpNormal,
        ArtpStage1MildObstruction,
        ArtpStage2ModerateObstruction,
        ArtpStage3ModeratelySevereObstruction,
        ArtpStage4SevereObstruction,
        ArtpStage5VerySevereObstruction,
        ArtpStage1MildRestriction,
        ArtpStage2ModerateRestriction,
        ArtpStage3ModeratelySevereRestriction,
        ArtpStage4SevereRestriction,
        ArtpStage5VerySevereRestriction,
        ArtpStage1MildObstructionRestriction,
        ArtpStage2ModerateObstructionRestriction,
        ArtpStage3ModeratelySevereObstructionRestriction,
        ArtpStage4SevereObstructionRestriction,
        ArtpStage5VerySevereObstructionRestriction,
        /// <summary>
        /// It is placed last, so it takes value 42.
        /// </summary>
        InterpretationDisabled
    }
}
