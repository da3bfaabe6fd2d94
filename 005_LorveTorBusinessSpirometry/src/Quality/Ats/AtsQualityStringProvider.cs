/*
 * Turns a quality bitfield into text looked up through the resource provider. One method gives a
 * comma-separated list of short labels; the other gives longer guidance text with one explanation
 * per line. Each method checks flags in its own fixed order and appends one resource string per
 * set bit, so the output order does not depend on the bit values. The ATS 2019 setting chosen at
 * construction only changes which labels are used for slow start and abrupt end.
 */
using LorveTor.Common;

namespace LorveTor.Business.Spirometry.Quality.Ats
{
  public class AtsQualityStringProvider : IQualityStringProvider
  {
    private readonly AtsQualityCheckDisplayPriority _dispPriority;
    private readonly IResourceProvider _rp;
    /// <summary>
    /// Selects between the ATS 2019 labels and the alternative labels in GetString.
    /// GetStringWithGuidance does not consult it.
    /// </summary>
    private readonly bool _isAts2019;

    public AtsQualityStringProvider(
      AtsQualityCheckDisplayPriority dispPriority,
      IResourceProvider rp,
      bool isAts2019)
    {
      _dispPriority = dispPriority;
      _rp = rp;
      _isAts2019 = isAts2019;
    }

    /// <summary>
    /// Returns an empty string when no listed bit is set. Example: SlowStart plus LowVolume gives
    /// the slow-start label, a comma and a space, then the low-volume label.
    /// </summary>
    public string GetString(uint qualityFlags)
    {
      uint quality = qualityFlags;
      string returnString = "";
      // Counts the labels appended so far. The post-increment test places a separator before every
      // label except the first.
      int i = 0;

      if ((quality & (uint)AtsQualityFlags.SlowStart) > 0)
      {
        if (i++ != 0) returnString += ", ";
        if (_isAts2019)
        {
          returnString += _rp.GetString("QualityCheckSlowStart");
        }
        else
        {
          returnString += _rp.GetString("QualityCheckSlowStartAts2005");
        }
      }

      if ((quality & (uint)AtsQualityFlags.ShortBlow) > 0)
      {
        if (i++ != 0) returnString += ", ";
        // Every resource key must match the resource table exactly, including this one.
        returnString += _rp.GetString("QualityCheckShowBlow");
      }

      if ((quality & (uint)AtsQualityFlags.PossibleCough) > 0)
      {
        if (i++ != 0) returnString += ", ";
        returnString += _rp.GetString("QualityCheckPossibleCough");
      }

      if ((quality & (uint)AtsQualityFlags.AbruptEnd) > 0)
      {
        if (i++ != 0) returnString += ", ";
        if (_isAts2019)
        {
          returnString += _rp.GetString("QualityCheckAbruptEnd");
        }
        else
        {
          returnString += _rp.GetString("QualityCheckAbruptEndAts2005");
        }
      }

      if ((quality & (uint)AtsQualityFlags.PoorEffort) > 0)
      {
        if (i++ != 0) returnString += ", ";
        returnString += _rp.GetString("QualityCheckPoorEffort");
      }

      if ((quality & (uint)AtsQualityFlags.Hesitation) > 0)
      {
        if (i++ != 0) returnString += ", ";
        returnString += _rp.GetString("QualityCheckHesitation");
      }

      if ((quality & (uint)AtsQualityFlags.IncompleteInsp) > 0)
      {
        if (i++ != 0) returnString += ", ";
        returnString += _rp.GetString("QualityCheckIncompleteInsp");
      }

      if ((quality & (uint)AtsQualityFlags.SlowFilling) > 0)
      {
        if (i++ != 0) returnString += ", ";
        returnString += _rp.GetString("QualityCheckSlowFilling");
      }

      if ((quality & (uint)AtsQualityFlags.LowFinalInsp) > 0)
      {
        if (i++ != 0) returnString += ", ";
        returnString += _rp.GetString("QualityCheckLowFinalInsp");
      }

      if ((quality & (uint)AtsQualityFlags.LowVolume) > 0)
      {
        if (i++ != 0) returnString += ", ";
        returnString += _rp.GetString("QualityCheckLowVolume");
      }

      // GoodBlow and ForceGoodQuality come after all fault labels, so a combined bitfield lists
      // its faults first.
      if ((quality & (uint)AtsQualityFlags.GoodBlow) > 0)
      {
        if (i++ != 0) returnString += ", ";
        returnString += _rp.GetString("QualityCheckGoodBlow");
      }

      if ((quality & (uint)AtsQualityFlags.ForceGoodQuality) > 0)
      {
        if (i++ != 0) returnString += ", ";
        returnString += _rp.GetString("QualityCheckForcedGoodBlow");
      }

      // Excluded has a label here but no explanation in GetStringWithGuidance.
      if ((quality & (uint)AtsQualityFlags.Excluded) > 0)
      {
        if (i++ != 0) returnString += ", ";
        returnString += _rp.GetString("QualityCheckExcluded");
      }

      return returnString;
    }

    /// <summary>
    /// Runs the same scan as GetString, but joins explanation resources with carriage returns.
    /// Excluded has no entry here, and GoodBlow comes before LowVolume rather than after, so
    /// combined orders differ between the two methods.
    /// </summary>
    public string GetStringWithGuidance(uint qualityFlags)
    {
      uint quality = qualityFlags;
      string returnString = "";
      int i = 0;

      if ((quality & (uint) AtsQualityFlags.SlowStart) > 0)
      {
        // The separator is a bare carriage return, not CR LF, so callers that split the text into
        // lines must handle a lone \r.
        if (i++ != 0) returnString += "\r";
        returnString += _rp.GetString("QualityCheckSlowStartExplain");
      }

      if ((quality & (uint) AtsQualityFlags.ShortBlow) > 0)
      {
        if (i++ != 0) returnString += "\r";
        returnString += _rp.GetString("QualityCheckShowBlowExplain");
      }

      if ((quality & (uint) AtsQualityFlags.PossibleCough) > 0)
      {
        if (i++ != 0) returnString += "\r";
        returnString += _rp.GetString("QualityCheckPossibleCoughExplain");
      }

      if ((quality & (uint) AtsQualityFlags.AbruptEnd) > 0)
      {
        if (i++ != 0) returnString += "\r";
        returnString += _rp.GetString("QualityCheckAbruptEndExplain");
      }

      if ((quality & (uint) AtsQualityFlags.PoorEffort) > 0)
      {
        if (i++ != 0) returnString += "\r";
        returnString += _rp.GetString("QualityCheckPoorEffortExplain");
      }

      if ((quality & (uint) AtsQualityFlags.Hesitation) > 0)
      {
        if (i++ != 0) returnString += "\r";
        returnString += _rp.GetString("QualityCheckHesitationExplain");
      }

      if ((quality & (uint) AtsQualityFlags.GoodBlow) > 0)
      {
        if (i++ != 0) returnString += "\r";
        returnString += _rp.GetString("QualityCheckGoodBlowExplain");
      }

      if ((quality & (uint) AtsQualityFlags.LowVolume) > 0)
      {
        if (i++ != 0) returnString += "\r";
        returnString += _rp.GetString("QualityCheckLowVolumeExplain");
      }

      if ((quality & (uint) AtsQualityFlags.IncompleteInsp) > 0)
      {
        if (i++ != 0) returnString += "\r";
        returnString += _rp.GetString("QualityCheckIncompleteInspExplain");
      }

      if ((quality & (uint) AtsQualityFlags.SlowFilling) > 0)
      {
        if (i++ != 0) returnString += "\r";
        returnString += _rp.GetString("QualityCheckSlowFillingExplain");
      }

      if ((quality & (uint) AtsQualityFlags.LowFinalInsp) > 0)
      {
        if (i++ != 0) returnString += "\r";
        returnString += _rp.GetString("QualityCheckLowFinalInspExplain");
      }
      if ((quality & (uint)AtsQualityFlags.ForceGoodQuality) > 0)
      {
        // Forced-good guidance is set off by two carriage returns, which leaves a blank line after
        // any earlier explanations. When it is the only flag, no separator is added.
        if (i++ != 0) returnString += "\r\r";
        returnString += _rp.GetString("QualityCheckForcedGoodBlowExplain");
      }

      // Returns an empty string when only Excluded or unlisted bits are set.
      return returnString;
    }
  }
}
