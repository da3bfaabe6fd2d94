/*
 * Turns spirometry parameter values into display text and unit labels. GetFormattedValueWithUnits
 * joins GetFormattedValue and GetUnitsString. The number format depends on the parameter's unit
 * type from ParameterProperties, with special paths for Pef and Pif, which follow the configured
 * flow unit, and for Mvv, which is scaled by the multiplier given at construction. NlhepMode can
 * be switched at any time and shortens volume and flow values to one decimal on later calls.
 */
using System;
using System.Text;
using LorveTor.Business.Spirometry.Settings;
using LorveTor.Common;

namespace LorveTor.Business.Spirometry.Display
{
    public class ParameterFormatter : IParameterFormatter
    {
        /// <summary>
        /// Decides both the Pef/Pif scale in GetFormattedValue and their unit label in
        /// GetUnitsString, so the number and its label match for one instance.
        /// </summary>
        private readonly FlowUnit _flowUnits;
        private readonly IResourceProvider _rp;

        private bool _nlhepMode;

        private readonly double _mvvMultiplier;

        public ParameterFormatter(IResourceProvider rp, FlowUnit flowUnits, double MvvMultiplier)
        {
            this._rp = rp;
            this._flowUnits = flowUnits;
            this._mvvMultiplier = MvvMultiplier;
        }

        public bool NlhepMode
        {
            get { return _nlhepMode; }

            set { this._nlhepMode = value; }
        }

        public string GetFormattedValueWithUnits(SpirometryParameter indice, double value, System.IFormatProvider formatProvider = null)
        {
            // Percentage values get the unit appended with no space; every other type gets a
            // separating space.
            if (ParameterProperties.GetInfo(indice).IndiceType == ParameterUnits.Percentage)
            {
                return this.GetFormattedValue(indice, value, formatProvider) + this.GetUnitsString(indice);
            }
            else
            {
                return GetFormattedValue(indice, value, formatProvider) + " " + GetUnitsString(indice);
            }
        }
        
        public string GetFormattedValue(SpirometryParameter indice, double value, System.IFormatProvider formatProvider = null)
        {
            // Pef and Pif skip the unit-type table, so their precision follows the configured flow
            // unit instead.
            if (indice == SpirometryParameter.Pef || indice == SpirometryParameter.Pif)
            {
                if (_flowUnits == FlowUnit.Lps)
                {
                        // Two decimals normally and one in NlhepMode, e.g. 7.256 gives 7.26 or
                        // 7.3.
                        if (!_nlhepMode)
                        {
                            return value.ToString("0.00", formatProvider);
                        }
                        else
                        {
                            return value.ToString("0.0", formatProvider);
                        }
                }
                else
                {
                    // Any other flow unit scales by 60 and rounds to a whole number, e.g. 7.25
                    // gives 435.
                    value = (float) Math.Round(value * 60.0);
                    return value.ToString("0", formatProvider);
                }
            }
            else if (indice == SpirometryParameter.Mvv)
            {
                // Rounded result of value times the constructor multiplier over 35, e.g. 3.5 with
                // multiplier 40 gives 4.
                value = Math.Round(value * _mvvMultiplier / 35.0);
                return value.ToString("0", formatProvider);
            }
            else
            {
                ParameterInfo paramInfo = ParameterProperties.GetInfo(indice);
                // Fallback when the unit type matches no case below.
                string format = "0.00";
                switch (paramInfo.IndiceType)
                {
                    case ParameterUnits.Volume:
                    case ParameterUnits.Flow:
                        format = _nlhepMode ? "0.0" : "0.00";
                        // Ev and FvcMinusVc keep three decimals even in NlhepMode, because this
                        // check runs after the mode choice.
                        if (indice == SpirometryParameter.Ev || indice == SpirometryParameter.FvcMinusVc)
                            format = "0.000";
                        break;
                    case ParameterUnits.FreqPerMin:
                        format = "0.0";
                        break;
                    case ParameterUnits.Time:
                        format = "0.00";
                        // These two times get three decimals, e.g. 0.125, instead of the usual
                        // two.
                        if (indice == SpirometryParameter.TimeToPef || indice == SpirometryParameter.PeakTime)
                            format = "0.000";
                        break;
                    case ParameterUnits.Percentage:
                        // Percentages show no fractional digits, except EvPerc, which keeps one.
                        format = "0.";
                        if (indice == SpirometryParameter.EvPerc)
                            format = "0.0";
                        break;
                    case ParameterUnits.FlowLpm:
                        format = "0";
                        break;
                    case ParameterUnits.FreqPerSec:
                        format = "0";
                        break;
                    case ParameterUnits.AgeInYears:
                        format = "0";
                        break;
                }
                return value.ToString(format, formatProvider);
            }
        }

        public string GetUnitsString(SpirometryParameter indice)
        {
            // The label comes from the flow-unit setting through FlowUnitTranslator, matching the
            // scaling done in GetFormattedValue.
            if (indice == SpirometryParameter.Pef || indice == SpirometryParameter.Pif)
            {
                FlowUnitTranslator flowTrans = new FlowUnitTranslator(_rp);
                return flowTrans.GetName(_flowUnits);
            }

            ParameterUnits units = ParameterProperties.GetInfo(indice).IndiceType;

            switch (units)
            {
                case ParameterUnits.Flow:
                    return _rp.GetString("UnitsShortFormLps");
                case ParameterUnits.Percentage:
                    return _rp.GetString("UnitsShortFormPercent");
                case ParameterUnits.Volume:
                    return _rp.GetString("UnitsShortFormLitres");
                case ParameterUnits.Time:
                    return _rp.GetString("UnitsShortFormSeconds");
                case ParameterUnits.FlowLpm:
                    return _rp.GetString("UnitsShortFormLpm");
                case ParameterUnits.FreqPerMin:
                    return _rp.GetString("UnitsShortFormPerMin");
                case ParameterUnits.FreqPerSec:
                    return _rp.GetString("UnitsShortFormPerSec");
                case ParameterUnits.AgeInYears:
                    return _rp.GetString("UnitsShortFormAgeInYears");
                // Unit types with no label return an empty string, so GetFormattedValueWithUnits
                // then ends with a trailing space.
                default:
                    return "";
            }
        }

        public string GetFormattedZScore(double zscore)
        {
            // No format provider is passed, so the current culture decides the decimal separator.
            return zscore.ToString("0.0");
        }
    }
}
