/*
 * Holds one spirometry parameter's results as display strings for a bound view, replacing zero and
 * infinite text with a dash and deriving flags that say whether a result falls below the lower
 * limit. Each string property keeps its raw text in a private field. Its getter filters that text
 * on every read, and its setter stores it and calls the base NotifyPropertyChanged for itself and,
 * where one depends on it, a below-limit flag. Several getters test the main value field rather
 * than their own, so a zero Value also hides the lower limit, the base-stage comparisons and the
 * variability figures. The below-limit flags read the filtered getters, not the fields, so a dash
 * on either side yields false.
 */
using LorveTor.Business.Spirometry;
using LorveTor.Common;
using System;


namespace SpiroConnect.Results
{
    /// <summary>
    /// Setters pass an expression lambda naming each property to the NotifyPropertyChanged method
    /// inherited from NotifyableObjectBase.
    /// </summary>
    public class DisplayMeasurement : NotifyableObjectBase
    {
        /// <summary>
        /// Raw text exactly as last set, which may be zero, "Infinity" or null. The public getters
        /// below apply the dash filtering on each read rather than on write.
        /// </summary>
        private string lowerLimit;
        private string percentOfBaseStageBest;
        private string percentOfThisStageBest;

        private string mLChangeFromBaseStageBest;
        private string mLChangeFromThisStageBest;
        private string mLChangeFromThisStageSecondBest;
        private string percentChangeFromBaseStageBest;
        private string percentChangeDivNormal;
        private string value;
        private string bestValue;
        private string variabilityVolume;
        private string variabilityPercent;
        private string bestbaseresult;
        /// <summary>
        /// Stored as an unsigned number without any filtering; Acceptability returns it unchanged.
        /// </summary>
        private uint acceptability;

  
        /// <summary>
        /// Placeholder the getters return for zero or infinite results; the below-limit flags
        /// compare against it to skip comparisons.
        /// </summary>
        public const string NoValueText = "-";

        /// <summary>
        /// Unlike the field-backed string properties below, these auto-properties make no
        /// NotifyPropertyChanged call when set.
        /// </summary>
        public SpirometryParameter Parameter { get; set; }
        public string Name { get; set; }
        public string NormalValue { get; set; }
        public string PercentOfNormal { get; set; }
        public string ZScore { get; set; }
        public string Percentile { get; set; }
        public string SDvalue { get; set; }
        public string Units { get; set; }
        public int DisplayIndex { get; set; }

        /// <summary>
        /// Nullable, so a missing number can be told apart from a real zero.
        /// </summary>
        public double? ZScoreValue { get; set; }
        public double? RawValue { get; set; }

        /// <summary>
        /// Uses double.TryParse with the current culture's default number rules. So "0" and "-0"
        /// count as zero, while null, empty or text carrying units such as "0 %" fail to parse and
        /// return false.
        /// </summary>
        public bool IsStringValueZero(string stringValue)
        {


            // TryParse reports failure instead of throwing, so callers can run this first without
            // guarding against bad text.
            if (double.TryParse(stringValue, out double numericValue))
            {
                return numericValue == 0;

            }

            return false;
        }


        /// <summary>
        /// Returns the dash when the stored text parses to zero or reads "Infinity" in any letter
        /// case. Other text, including text with units, passes through unchanged: "0" gives "-",
        /// "INFINITY" gives "-", "3.25" gives "3.25".
        /// </summary>
        public string Value
        {


            get
            {
                // Only the ToLower call in this block can throw, which happens when the field is
                // null.
                try
                {
                    if (IsStringValueZero(this.value))
                    {

                        return NoValueText;
                    }
                    if (this.value.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.value;
                }
                catch
                {
                    if (this.value.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.value;
                }
            }
            set
            {
                this.value = value;
                base.NotifyPropertyChanged(() => Value);
                // IsValueBelowLowerLimit compares the filtered Value, so its listeners are told to
                // re-read it whenever the value changes.
                base.NotifyPropertyChanged(() => IsValueBelowLowerLimit);
            }
        }

        /// <summary>
        /// Computed on each read from the two flags below; it has no backing field.
        /// </summary>
        public bool IsEitherValueOrBestValueBelowLowerLimit => IsValueBelowLowerLimit || IsBestValueBelowLowerLimit;



        /// <summary>
        /// Compares the filtered Value with the filtered LowerLimit in two steps: as decimal
        /// numbers when both contain one, otherwise as whole numbers after dropping a " %" suffix.
        /// </summary>
        public bool IsValueBelowLowerLimit
        {

            get
            {

                // Either side being the dash, for a zero or infinite entry or a zero main Value
                // hiding the limit, skips all comparison and ends in false.
                if (this.Value != NoValueText &&
                    this.LowerLimit != NoValueText)
                {
                    // Finds the first run of digits, one comma or dot, and more digits. So "3.25
                    // L" yields "3.25" and "2,80" yields "2,80", while whole numbers such as "85"
                    // do not match at all.
                    System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(@"[0-9]+[\,.][0-9]+");


                    System.Text.RegularExpressions.Match m1 = rgx.Match(this.Value);
                    System.Text.RegularExpressions.Match m2 = rgx.Match(this.LowerLimit);

                    if (m1.Success && m2.Success)
                    {
                        float f1 = 0;
                        float f2 = 0;
                        // The comma is turned into a dot and the text parsed with the invariant
                        // culture, so "2,80" becomes 2.8 whatever the machine's culture is.
                        if (!float.TryParse(m1.Value.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out f1))
                        {
                            return false;
                        }
                        if (!float.TryParse(m2.Value.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out f2))
                        {
                            return false;
                        }
                        // With Value "3.10" and LowerLimit "3.25", 3.1 < 3.25 gives true. An equal
                        // or higher value falls through to false, because the whole-number branch
                        // runs only when a match failed.
                        if (f1 < f2)
                            return true;
                    }


                    //special case for some tests where percent predicted can be expressed as percent (%) in the LLN rather than numbers only
                    if (!m1.Success || !m2.Success)
                    {


                        // Removes only the exact text " %" (space then percent sign) and parses
                        // the rest as integers in the current culture: "72 %" against "80 %" gives
                        // 72 < 80, so true.
                        string valueWithoutPercents = this.Value.Replace(" %", "");
                        string lowerLimitWithoutPercents = this.LowerLimit.Replace(" %", "");
                        int intValue = 0;
                        int intLowerLimit = 0;

                        // If only one side matched the decimal pattern, such as "3.2" against "3",
                        // the decimal text fails this integer parse and the result is false.
                        if (!int.TryParse(valueWithoutPercents, out intValue))
                        {
                            return false;
                        }
                        if (!int.TryParse(lowerLimitWithoutPercents, out intLowerLimit))
                        {
                            return false;
                        }
                        if (intValue < intLowerLimit)
                            return true;
                    }
                }


                // Reached when either side is the dash or neither comparison found the value
                // lower.
                return false;
            }
        }
        /// <summary>
        /// Same two-step comparison as IsValueBelowLowerLimit, applied to the filtered BestValue.
        /// LowerLimit still becomes the dash when the main Value is zero, which makes this false as
        /// well.
        /// </summary>
        public bool IsBestValueBelowLowerLimit
        {

            get
            {

                if (this.BestValue != NoValueText &&
                    this.LowerLimit != NoValueText)
                {
                    System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(@"[0-9]+[\,.][0-9]+");


                    // The same pattern is used, so "4,05" and "4.05" both give 4.05 after the
                    // comma swap below.
                    System.Text.RegularExpressions.Match m1 = rgx.Match(this.BestValue);
                    System.Text.RegularExpressions.Match m2 = rgx.Match(this.LowerLimit);

                    if (m1.Success && m2.Success)
                    {
                        float f1 = 0;
                        float f2 = 0;
                        if (!float.TryParse(m1.Value.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out f1))
                        {
                            return false;
                        }
                        if (!float.TryParse(m2.Value.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out f2))
                        {
                            return false;
                        }
                        if (f1 < f2)
                            return true;
                    }

                    //special case for some tests where percent predicted can be expressed as percent (%) in the LLN rather than numbers only
                    if (!m1.Success || !m2.Success)
                    {


                        // As in the Value check, the exact text " %" is removed before parsing.
                        int intBestValue = 0;
                        int intLowerLimit = 0;

                        // "68 %" against "75 %" parses to 68 and 75, giving true; a bare "68"
                        // parses the same way.
                        if (!int.TryParse(this.BestValue.Replace(" %", ""), out intBestValue))
                        {
                            return false;
                        }
                        if (!int.TryParse(this.LowerLimit.Replace(" %", ""), out intLowerLimit))
                        {
                            return false;
                        }
                        if (intBestValue < intLowerLimit)
                            return true;
                    }
                }
                return false;
            }
        }


        /// <summary>
        /// Same two-step comparison again, for the filtered BestBaseResult. Its setter is the place
        /// in this class that notifies this flag.
        /// </summary>
        public bool IsBestBaseResultBelowLowerLimit
        {

            get
            {

                if (this.BestBaseResult != NoValueText &&
                    this.LowerLimit != NoValueText)
                {
                    System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(@"[0-9]+[\,.][0-9]+");


                    // BestBaseResult turns its own zero into the dash, so a zero base result makes
                    // this flag false.
                    System.Text.RegularExpressions.Match m1 = rgx.Match(this.BestBaseResult);
                    System.Text.RegularExpressions.Match m2 = rgx.Match(this.LowerLimit);

                    if (m1.Success && m2.Success)
                    {
                        float f1 = 0;
                        float f2 = 0;
                        if (!float.TryParse(m1.Value.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out f1))
                        {
                            return false;
                        }
                        if (!float.TryParse(m2.Value.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out f2))
                        {
                            return false;
                        }
                        if (f1 < f2)
                            return true;
                    }

                    //special case for some tests where percent predicted can be expressed as percent (%) in the LLN rather than numbers only
                    if (!m1.Success || !m2.Success)
                    {


                        // As in the BestValue check, the exact text " %" is removed before parsing.
                        int intBestValue = 0;
                        int intLowerLimit = 0;

                        if (!int.TryParse(this.BestBaseResult.Replace(" %", ""), out intBestValue))
                        {
                            return false;
                        }
                        if (!int.TryParse(this.LowerLimit.Replace(" %", ""), out intLowerLimit))
                        {
                            return false;
                        }
                        if (intBestValue < intLowerLimit)
                            return true;
                    }

                }
                return false;
            }
        }



        /// <summary>
        /// No zero test is applied here, so "0" is shown as it is; only "Infinity" in any letter
        /// case becomes the dash.
        /// </summary>
        public string PercentOfThisStageBest
        {


            get
            {
                try
                {
                    if (this.percentOfThisStageBest.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.percentOfThisStageBest;
                }
                catch
                {
                    if (this.percentOfThisStageBest.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.percentOfThisStageBest;
                }
            }
            set
            {
                this.percentOfThisStageBest = value;
                base.NotifyPropertyChanged(() => PercentOfThisStageBest);
            }
        }

        /// <summary>
        /// Feeds all three below-limit flags as the comparison threshold, after the same dash
        /// filtering as the other getters.
        /// </summary>
        public string LowerLimit
        {


            get
            {
                try
                {
                    // Tests the main value field, not lowerLimit. A zero Value hides a set limit
                    // as the dash, while a limit of "0" with a non-zero Value passes through.
                    if (IsStringValueZero(this.value))
                    {

                        return NoValueText;
                    }
                    if (this.lowerLimit.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.lowerLimit;
                }
                catch
                {
                    if (this.lowerLimit.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.lowerLimit;
                }
            }
            set
            {
                this.lowerLimit = value;
                base.NotifyPropertyChanged(() => LowerLimit);
                // IsValueBelowLowerLimit compares against this limit, so its listeners are told to
                // re-read it.
                base.NotifyPropertyChanged(() => IsValueBelowLowerLimit);
            }
        }


        /// <summary>
        /// Same filtering as PercentOfThisStageBest: no zero test, and only "Infinity" becomes the
        /// dash.
        /// </summary>
        public string MlChangeFromThisStageBest
        {


            get
            {
                try
                {
                    if (this.mLChangeFromThisStageBest.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.mLChangeFromThisStageBest;
                }
                catch
                {
                    if (this.mLChangeFromThisStageBest.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.mLChangeFromThisStageBest;
                }
            }
            set
            {
                this.mLChangeFromThisStageBest = value;
                base.NotifyPropertyChanged(() => MlChangeFromThisStageBest);
            }
        }
        /// <summary>
        /// Filtered like MlChangeFromThisStageBest; a "0" change is shown as "0".
        /// </summary>
        public string MlChangeFromThisStageSecondBest
        {


            get
            {
                try
                {
                    if (this.mLChangeFromThisStageSecondBest.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.mLChangeFromThisStageSecondBest;
                }
                catch
                {
                    if (this.mLChangeFromThisStageSecondBest.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.mLChangeFromThisStageSecondBest;
                }
            }
            set
            {
                this.mLChangeFromThisStageSecondBest = value;
                base.NotifyPropertyChanged(() => MlChangeFromThisStageSecondBest);
            }
        }
        
        /// <summary>
        /// Shown as the dash when the main Value parses to zero, so a zero reading hides its
        /// comparison with the base stage too.
        /// </summary>
        public string PercentOfBaseStageBest
        {


            get
            {
                try
                {
                    // Reads this.value, so a "0" stored in percentOfBaseStageBest itself is
                    // returned unchanged while Value is non-zero.
                    if (IsStringValueZero(this.value))
                    {

                        return NoValueText;
                    }
                    if (this.percentOfBaseStageBest.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.percentOfBaseStageBest;

                }
                catch
                {
                    if (this.percentOfBaseStageBest.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.percentOfBaseStageBest;

                }

            }
            set
            {
                this.percentOfBaseStageBest = value;
                base.NotifyPropertyChanged(() => PercentOfBaseStageBest);
            }
        }

        /// <summary>
        /// The try branch matches "Infinity %" (with the space and sign, any letter case). A bare
        /// "Infinity" is returned unchanged.
        /// </summary>
        public string PercentChangeFromBaseStageBest
        {


            get
            {

                try
                {
                    if (IsStringValueZero(this.value))
                    {

                        return NoValueText;
                    }
                    if (this.percentChangeFromBaseStageBest.ToLower() == "infinity %")
                    {

                        return NoValueText;
                    }
                    return this.percentChangeFromBaseStageBest;
                }
                catch
                {
                    // Entered only when the field is null, since ToLower is the only call that can
                    // throw. The null test then returns the dash.
                    if (string.IsNullOrEmpty(this.percentChangeFromBaseStageBest) || this.percentChangeFromBaseStageBest.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.percentChangeFromBaseStageBest;
                }
            }
            set
            {
                this.percentChangeFromBaseStageBest = value;
                base.NotifyPropertyChanged(() => PercentChangeFromBaseStageBest);
            }
        }

        /// <summary>
        /// Follows the main Value's zero test like the other base-stage figures. A null field ends
        /// in the catch, which returns the dash.
        /// </summary>
        public string MlChangeFromBaseStageBest
        {


            get
            {

                try
                {
                    if (IsStringValueZero(this.value))
                    {

                        return NoValueText;
                    }
                    if (this.mLChangeFromBaseStageBest.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.mLChangeFromBaseStageBest;
                }
                catch
                {
                    if (string.IsNullOrEmpty(this.mLChangeFromBaseStageBest) || this.mLChangeFromBaseStageBest.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.mLChangeFromBaseStageBest;
                }
            }
            set
            {
                this.mLChangeFromBaseStageBest = value;
                base.NotifyPropertyChanged(() => MlChangeFromBaseStageBest);
            }
        }


        /// <summary>
        /// Filters like PercentChangeFromBaseStageBest: a zero main Value or "Infinity %" gives the
        /// dash, and a null field is caught and shown as the dash.
        /// </summary>
        public string PercentChangeDivNormal
        {


            get
            {

                try
                {
                    if (IsStringValueZero(this.value))
                    {

                        return NoValueText;
                    }
                    if (this.percentChangeDivNormal.ToLower() == "infinity %")
                    {

                        return NoValueText;
                    }
                    return this.percentChangeDivNormal;
                }
                catch
                {
                    // Reached only for a null field, so this returns the dash.
                    if (string.IsNullOrEmpty(this.percentChangeDivNormal) || this.percentChangeDivNormal.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.percentChangeDivNormal;
                }
            }
            set
            {
                this.percentChangeDivNormal = value;
                base.NotifyPropertyChanged(() => PercentChangeDivNormal);
            }
        }


        /// <summary>
        /// Tests its own field for zero, unlike the base-stage figures, so "0.0" becomes the dash
        /// whatever Value holds.
        /// </summary>
        public string BestValue
        {


            get
            {
                try
                {
                    if (IsStringValueZero(this.bestValue))
                    {

                        return NoValueText;
                    }
                    if (this.bestValue.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.bestValue;
                }
                catch
                {
                    if (this.bestValue.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.bestValue;
                }
            }
            set
            {
                this.bestValue = value;
                base.NotifyPropertyChanged(() => BestValue);
                // IsBestValueBelowLowerLimit reads the filtered BestValue, so its listeners are
                // told to re-read it.
                base.NotifyPropertyChanged(() => IsBestValueBelowLowerLimit);
            }
        }

        /// <summary>
        /// Tests its own field for zero, so "0" or "-0" becomes the dash whatever the main Value
        /// holds.
        /// </summary>
        public string BestBaseResult
        {


            get
            {
                try
                {
                    if (IsStringValueZero(this.bestbaseresult))
                    {

                        return NoValueText;
                    }
                    if (this.bestbaseresult.ToLower() == "infinity")
                    {

                        // This literal is the same text as NoValueText, so callers see one
                        // placeholder for both the zero and infinite cases.
                        return "-";
                    }
                    return this.bestbaseresult;
                }
                catch
                {
                    if (this.bestbaseresult.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.bestbaseresult;
                }
            }
            set
            {
                this.bestbaseresult = value;
                base.NotifyPropertyChanged(() => BestBaseResult);
                // Keeps IsBestBaseResultBelowLowerLimit in step with the stored base result.
                base.NotifyPropertyChanged(() => IsBestBaseResultBelowLowerLimit);
            }
        }

        /// <summary>
        /// Hidden as the dash when the main Value is zero, not when this volume is zero. A null
        /// field ends in the catch and shows the dash.
        /// </summary>
        public string VariabilityVolume
        {


            get
            {
                try
                {
                    if (IsStringValueZero(this.value))
                    {

                        return NoValueText;
                    }
                    if (this.variabilityVolume.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.variabilityVolume;
                }
                catch
                {
                    if (string.IsNullOrEmpty(this.variabilityVolume) || this.variabilityVolume.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.variabilityVolume;
                }
            }
            set
            {
                this.variabilityVolume = value;
                base.NotifyPropertyChanged(() => VariabilityVolume);
            }
        }

        /// <summary>
        /// Same filtering as VariabilityVolume: a zero main Value, "Infinity" or a null field gives
        /// the dash.
        /// </summary>
        public string VariabilityPercent
        {


            get
            {
                try
                {
                    if (IsStringValueZero(this.value))
                    {

                        return NoValueText;
                    }
                    if (this.variabilityPercent.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.variabilityPercent;
                }
                catch
                {
                    if (string.IsNullOrEmpty(this.variabilityPercent) || this.variabilityPercent.ToLower() == "infinity")
                    {

                        return NoValueText;
                    }
                    return this.variabilityPercent;
                }
            }
            set
            {
                this.variabilityPercent = value;
                base.NotifyPropertyChanged(() => VariabilityPercent);
            }
        }

        /// <summary>
        /// Returns the stored number unchanged; the setter notifies only Acceptability itself.
        /// </summary>
        public uint Acceptability
        {

            get
            {
                try
                {
                    return this.acceptability;
                }
                catch
                {
                    return 0;
                }
            }
            set
            {
                this.acceptability = value;
                base.NotifyPropertyChanged(() => Acceptability);
            }
        }




    }
}
