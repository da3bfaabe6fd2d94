/*
 * Reduces a set of quality flags to the single flag to display, testing them in a fixed priority
 * order from forced-good and excluded down to low volume.
 */
namespace LorveTor.Business.Spirometry.Quality.Ats
{
  public class AtsQualityCheckDisplayPriority
  {
    private readonly bool _hideShortBlow;

    public AtsQualityCheckDisplayPriority(bool hideShortBlow)
    {
      _hideShortBlow = hideShortBlow;
    }

    public AtsQualityFlags GetHighest(AtsQualityFlags qualityFlags)
    {
      // A bitfield with no flags at all displays as a good blow.
      if (qualityFlags == 0)
        return AtsQualityFlags.GoodBlow;

      if ((qualityFlags & AtsQualityFlags.ForceGoodQuality) > 0)
        return AtsQualityFlags.ForceGoodQuality;

      if ((qualityFlags & AtsQualityFlags.Excluded) > 0)
        return AtsQualityFlags.Excluded;

      if ((qualityFlags & AtsQualityFlags.SlowStart) > 0)
        return AtsQualityFlags.SlowStart;

      if ((qualityFlags & AtsQualityFlags.PoorEffort) > 0)
        return AtsQualityFlags.PoorEffort;

      if ((qualityFlags & AtsQualityFlags.AbruptEnd) > 0)
        return AtsQualityFlags.AbruptEnd;

      // With hideShortBlow set, a short blow is passed over and the next flag in the order is
      // shown instead.
      if (!_hideShortBlow && (qualityFlags & AtsQualityFlags.ShortBlow) > 0)
        return AtsQualityFlags.ShortBlow;

      if ((qualityFlags & AtsQualityFlags.PossibleCough) > 0)
        return AtsQualityFlags.PossibleCough;

      if ((qualityFlags & AtsQualityFlags.Hesitation) > 0)
        return AtsQualityFlags.Hesitation;

      if ((qualityFlags & AtsQualityFlags.LowVolume) > 0)
        return AtsQualityFlags.LowVolume;

      // Flags outside this list, such as IncompleteInsp, LowFinalInsp or SlowFilling, also end
      // here, so SlowFilling alone displays as GoodBlow.
      return AtsQualityFlags.GoodBlow;
    }
  }
}
