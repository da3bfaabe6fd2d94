/*
 * Picks the date format, date separator and flow unit from a UI culture code. Height and weight
 * stay at centimetres and kilograms for every code, because the switch never sets them.
 */
using LorveTor.Common.DateFormatting;
using LorveTor.Common.Units;
using LorveTor.Business.Spirometry.Settings;

namespace SpiroConnect.Common.Settings
{
    /// <summary>
    /// Defines application display settings - date format, units, etc.
    /// </summary>
    public class DisplaySettings
    {
        public DateDisplayFormat DateFormat { get; set; }

        public DateDisplaySeparator DateSeparator { get; set; }

        public HeightUnit HeightUnits { get; set; }

        public WeightUnit WeightUnits { get; set; }

        public FlowUnit FlowUnits { get; set; }

        public DisplaySettings(string ui)
        {
            // Defaults...
            DateFormat = DateDisplayFormat.Universal;
            DateSeparator = DateDisplaySeparator.Dash;
            HeightUnits = HeightUnit.Cm;
            WeightUnits = WeightUnit.Kg;
            FlowUnits = FlowUnit.Lpm;

            // Matching is exact and case-sensitive, so "en-GB", "fr-FR" or an empty code all fall
            // to the default branch.
            switch (ui)
            {
                // Only "en" gets the slash separator and FlowUnit.Lps. The other named codes share
                // European dates, dashes and FlowUnit.Lpm.
                case "en":
                    DateFormat = DateDisplayFormat.European;
                    DateSeparator = DateDisplaySeparator.Slash;
                    FlowUnits = FlowUnit.Lps;
                    break;
                case "fr":
                case "fr-MC":
                case "nl":
                    DateFormat = DateDisplayFormat.European;
                    DateSeparator = DateDisplaySeparator.Dash;
                    FlowUnits = FlowUnit.Lpm;
                    break;
                case "pl":
                    DateFormat = DateDisplayFormat.European;
                    DateSeparator = DateDisplaySeparator.Dash;
                    FlowUnits = FlowUnit.Lpm;
                    break;
                // The default branch repeats the initial values, so any unlisted code ends with
                // Universal dates, dashes and FlowUnit.Lpm.
                default:
                    // ru...
                    DateFormat = DateDisplayFormat.Universal;
                    DateSeparator = DateDisplaySeparator.Dash;
                    FlowUnits = FlowUnit.Lpm;
                    break;
            }
        }
    }
}
