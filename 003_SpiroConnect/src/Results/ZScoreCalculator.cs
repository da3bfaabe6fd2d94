/*
 * Turns a measured spirometry value into a z-score against a reference value, then turns a z-score
 * into a cumulative normal probability. CalculateZScore picks its formula from the reference's
 * FORM text. The linear, square-root and log forms use the reference value and SD, while GLI uses
 * the L, M and S values. CalculateZPercent maps the resulting z-score to a fraction between 0 and
 * 1.
 */
using System;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Business;

namespace SpiroConnect.Results
{
    public class ZScoreCalculator
    {
        /// <summary>
        /// Returns null when the measurement is null or 0, when SD is 0 for a non-GLI form, or when
        /// FORM matches none of the four cases. Example for LIN: value 4.0, reference 5.0 and SD
        /// 0.5 give (4.0 - 5.0) / 0.5 = -2.
        /// </summary>
        public static double? CalculateZScore(ISpirometryMeasurement measurement, NormalValue normalValue)
        {
            double? z = null;

            // The SD check keeps the LIN, SQRT and LN divisions away from zero. GLI divides by L
            // times S instead, so it is exempt from the check.
            if (normalValue.SD != 0 || normalValue.FORM == "GLI")
            {
                if ( (measurement != null) &&
                    (measurement.Value != 0)
                )
                {
                    switch (normalValue.FORM)
                    {
                        case "LIN": // Linear
                            {
                                z = (measurement.Value - normalValue.Value) / normalValue.SD;
                                break;
                            }
                        case "SQRT": // Square root
                            {
                                z = (Math.Sqrt(measurement.Value) - Math.Sqrt(normalValue.Value)) / normalValue.SD;
                                break;
                            }
                        case "LN": // Natural log
                            {
                                z = (Math.Log(measurement.Value) - Math.Log(normalValue.Value)) / normalValue.SD;
                                break;
                            }
                        case "GLI":
                            {
                                if (ParameterProperties.GetInfo(measurement.Parameter).IndiceType == ParameterUnits.Percentage)
                                {
                                    // The GLI sets scale L, M and S of the percentage parameters
                                    // by 100, so the value, M, L and S are each divided by 100
                                    // first. For example, L = 100 becomes an exponent of 1.
                                    z = (Math.Pow(((measurement.Value / 100) / (normalValue.M / 100)), (normalValue.L / 100)) - 1) / ((normalValue.L / 100) * (normalValue.S / 100));
                                }
                                else
                                {
                                    // LMS form z = ((x / M)^L - 1) / (L * S); a value equal to M
                                    // gives 0.
                                    z = (Math.Pow((measurement.Value / normalValue.M), normalValue.L) - 1) / (normalValue.L * normalValue.S);
                                }
                                break;
                            }
                    }
                }
            }
            
            return z;
        }

        /// <summary>
        /// Sums the series 0.5 + (1/sqrt(2*pi)) * sum of (-1)^p z^(2p+1) / ((2p+1) * 2^p * p!)
        /// until a term's magnitude drops to e^-23 or below; prod2 holds p!. For z = 0 the first
        /// term is 0, so the loop stops at once and the result is 0.5. Beyond plus or minus 6.5 the
        /// result is fixed at 0 or 1, where the alternating terms would grow large before they
        /// shrink.
        /// </summary>
        public static double CalculateZPercent(double zScore)
        {
            // If zScore less that -6.5, z-percentage is 0
            if (zScore < -6.5)
                return 0;
            // If zScore greater that 6.5, z-percentage is 1
            if (zScore > 6.5)
                return 1;

            const double sqt2Pi = 0.3989422804d; // 1 / Sqrt(2 * PI)

            var prod2 = 1d;
            double sum2 = 0;
            double term2 = 1d;
            double p = 0;
            double limit2 = Math.Exp(-23d);

            while (Math.Abs(term2) > limit2)
            {
                term2 = sqt2Pi * Math.Pow(-1d, p) * Math.Pow(zScore, p) / (2d * p + 1d) / Math.Pow(2d, p) * Math.Pow(zScore, (p + 1d)) / prod2;
                sum2 = sum2 + term2;
                p = p + 1d;
                prod2 = prod2 * p;
            }
            sum2 = sum2 + 0.5d;
            return sum2;
        }
    }
}
