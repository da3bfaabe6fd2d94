/*
 * Computes spirometry reference values under the set named "ECCS+POLGAR" for one patient and one
 * parameter at a time. Patients aged 18 to 85 get linear equations in height and age, and those
 * aged 5 to 17 get equations in height alone. IsInRange and GetNormal apply the same gender, age
 * and height bounds, so a patient that IsInRange rejects gets null from GetNormal for every
 * parameter. CreateList calls GetNormal once per enum value and keeps the non-null results, so
 * such a patient gets an empty list. Adult results pass through the CreateNormalValue override,
 * which scales volume parameters by patient.Factor. Child results go through
 * CreateNormalValueWithoutFactor and are not scaled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorveTor.Business.Spirometry.NormalValues
{
    public class EccsNormalValueSet : NormalValueSetBase
    {
        /// <summary>
        /// The returned string is what CreateList stores as the list's SetName.
        /// </summary>
        public override string GetName()
        {
            return "ECCS+POLGAR";
        }

        /// <summary>
        /// Reports whether GetNormal can produce values for this patient. These bounds must stay
        /// identical to the guards in GetNormal's opening checks and in its adult and child
        /// branches. Otherwise IsInRange would accept patients that get only nulls, or reject ones
        /// that would get values.
        /// </summary>
        public override bool IsInRange(IPatient pat)
        {
            // The result starts true and any failing check clears it. There is no early return, so
            // no later check can set it back to true.
            bool result = true;
            if (pat.Gender.Equals(Gender.Unspecified))
            {
                result = false;
            }
            // Both age bounds are inclusive: 85 and 5 still pass, while 86 and 4 fail.
            if (pat.Age > 85)
            {
                result = false;
            }
            if (pat.Age < 5)
            {
                result = false;
            }
            //Erwachsene
            if (pat.Age >= 18)
            {
                // An age of exactly 18 already takes this adult branch, which accepts heights from
                // 130 to 200 inclusive.
                if (pat.Height > 200.0f)
                {
                    result = false;
                }
                if (pat.Height < 130.0f)
                {
                    result = false;
                }
            }
            else //Kinderwerte
            {
                // Children aged 5 to 17 accept heights from 90 to 200 inclusive, a lower floor
                // than the 130 used for adults.
                if (pat.Height < 90.0f)
                {
                    result = false;
                }
                if (pat.Height > 200.0f)
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the predicted value, limits and deviation for one parameter, or null when the
        /// patient is out of range or the parameter has no equation. Adults use heightCoef *
        /// height/100 + ageCoef * age + constant with a fixed band, and children use height alone.
        /// </summary>
        public override NormalValue GetNormal(SpirometryParameter index, IPatient patient)
        {
            // These early returns repeat the IsInRange checks, so a caller that skips IsInRange
            // still gets null instead of an extrapolated value.
            if (patient.Gender.Equals(Gender.Unspecified))
            {
                return null;
            }
            if (patient.Age > 85)
            {
                return null;
            }
            if (patient.Age < 5)
            {
                return null;
            }
            //Erwachsene
            if (patient.Age >= 18)
            {
                if (patient.Height > 200.0f)
                {
                    return null;
                }
                if (patient.Height < 130.0f)
                {
                    return null;
                }
                // The coefficients start at zero and are filled in by the gender and parameter
                // switches below. An unsupported parameter returns before they are read.
                double heightCoef = 0;
                double ageCoef = 0;
                double polgConst = 0;
                double polgRsd = 0;
                double polgSDev = 0;
                double polgVal = 0;
                // Only Male and Female have coefficients here, because Unspecified was already
                // rejected above.
                switch (patient.Gender)
                {
                    case Gender.Male:
                        switch (index)
                        {
                            case SpirometryParameter.Fvc:
                                heightCoef = 5.76;
                                ageCoef = -0.026;
                                polgConst = -4.34;
                                polgRsd = 1.0;
                                polgSDev = 0.61;
                                break;
                            case SpirometryParameter.Fev1:
                                heightCoef = 4.30;
                                ageCoef = -0.029;
                                polgConst = -2.49;
                                polgRsd = 0.84;
                                polgSDev = 0.51;
                                break;
                            // FEV1/FVC has no height term, so only age changes it. For a
                            // 40-year-old man it is 87.21 - 0.18*40 = 80.01, with limits 68.21 to
                            // 91.81 from the ±11.8 band.
                            case SpirometryParameter.Fev1Fvc:
                                heightCoef = 0.0;
                                ageCoef = -0.18;
                                polgConst = 87.21;
                                polgRsd = 11.8;
                                polgSDev = 7.17;
                                break;
                            case SpirometryParameter.Fef2575:
                                heightCoef = 1.94;
                                ageCoef = -0.043;
                                polgConst = 2.70;
                                polgRsd = 1.71;
                                polgSDev = 1.04;
                                break;
                            case SpirometryParameter.Pef:
                                heightCoef = 6.14;
                                ageCoef = -0.043;
                                polgConst = 0.15;
                                polgRsd = 1.99;
                                polgSDev = 1.21;
                                break;
                            case SpirometryParameter.Fef25:
                                heightCoef = 5.46;
                                ageCoef = -0.029;
                                polgConst = -0.47;
                                polgRsd = 2.81;
                                polgSDev = 1.71;
                                break;
                            case SpirometryParameter.Fef50:
                                heightCoef = 3.79;
                                ageCoef = -0.031;
                                polgConst = -0.35;
                                polgRsd = 2.17;
                                polgSDev = 1.32;
                                break;
                            case SpirometryParameter.Fef75:
                                heightCoef = 2.61;
                                ageCoef = -0.026;
                                polgConst = -1.34;
                                polgRsd = 1.28;
                                polgSDev = 0.78;
                                break;
                            // VC, EVC and IVC share one set of coefficients, so they get identical
                            // adult values for the same patient.
                            case SpirometryParameter.Vc:
                            case SpirometryParameter.Evc:
                            case SpirometryParameter.Ivc:
                                heightCoef = 6.10;
                                ageCoef = -0.028;
                                polgConst = -4.65;
                                polgRsd = 0.92;
                                polgSDev = 0.56;
                                break;
                            // Any parameter not listed above returns null here, and CreateList
                            // then leaves it out of the list.
                            default:
                                {
                                    return null;
                                }
                        }
                        break;
                    case Gender.Female:
                        switch (index)
                        {
                            // Female example at 165 cm and 40 years: 4.43*1.65 - 0.026*40 - 2.89 =
                            // 3.3795, with limits 2.6695 to 4.0895.
                            case SpirometryParameter.Fvc:
                                heightCoef = 4.43;
                                ageCoef = -0.026;
                                polgConst = -2.89;
                                polgRsd = 0.71;
                                polgSDev = 0.43;
                                break;
                            case SpirometryParameter.Fev1:
                                heightCoef = 3.95;
                                ageCoef = -0.025;
                                polgConst = -2.60;
                                polgRsd = 0.62;
                                polgSDev = 0.38;
                                break;
                            case SpirometryParameter.Fev1Fvc:
                                heightCoef = 0.0;
                                ageCoef = -0.19;
                                polgConst = 89.10;
                                polgRsd = 10.7;
                                polgSDev = 6.51;
                                break;
                            case SpirometryParameter.Fef2575:
                                heightCoef = 1.25;
                                ageCoef = -0.034;
                                polgConst = 2.92;
                                polgRsd = 1.40;
                                polgSDev = 0.85;
                                break;
                            case SpirometryParameter.Pef:
                                heightCoef = 5.50;
                                ageCoef = -0.030;
                                polgConst = -1.11;
                                polgRsd = 1.48;
                                polgSDev = 0.90;
                                break;
                            case SpirometryParameter.Fef25:
                                heightCoef = 3.22;

                                ageCoef = -0.025;
                                polgConst = 1.60;
                                polgRsd = 2.22;
                                polgSDev = 1.35;
                                break;
                            case SpirometryParameter.Fef50:
                                heightCoef = 2.45;
                                ageCoef = -0.025;
                                polgConst = 1.16;
                                polgRsd = 1.81;
                                polgSDev = 1.10;
                                break;
                            case SpirometryParameter.Fef75:
                                heightCoef = 1.05;
                                ageCoef = -0.025;
                                polgConst = 1.11;
                                polgRsd = 1.13;
                                polgSDev = 0.69;
                                break;
                            case SpirometryParameter.Vc:
                            case SpirometryParameter.Evc:
                            case SpirometryParameter.Ivc:
                                heightCoef = 4.66;
                                ageCoef = -0.026;
                                polgConst = -3.28;
                                polgRsd = 0.69;
                                polgSDev = 0.42;
                                break;
                            default:
                                {
                                    return null;
                                }
                        }
                        break;
                }

                // Ages 18 to 24 are raised to 25 before use, so every adult younger than 25 gets
                // the value of a 25-year-old. From 25 on, the real age is used.
                ushort age = patient.Age;
                if (age >= 18 && age < 25)
                {
                    age = 25;
                }
                // Height is in metres and age in years. heightCoef multiplies height and ageCoef
                // multiplies age. For a male FVC at 165 cm, age 20 (treated as 25): 5.76*1.65 -
                // 0.026*25 - 4.34 = 4.514.
                polgVal = (heightCoef * patient.Height / 100.0 + ageCoef * age + polgConst);
                // The limits are the prediction minus and plus polgRsd, while polgSDev is passed
                // separately as the deviation. The FVC example above gives limits 3.514 to 5.514
                // and deviation 0.61.
                double lowerLimit = polgVal - polgRsd;
                double upperLimit = polgVal + polgRsd;
                // This calls the virtual CreateNormalValue, so the override below multiplies FVC,
                // VC, EVC and IVC results by patient.Factor before they reach the base class. FEV1
                // and the flow parameters pass unchanged.
                return CreateNormalValue(index, patient, polgVal, lowerLimit, upperLimit, polgSDev, "LIN");
            }
            else //Kinderwerte
            {
                // The child height floor of 90 also keeps the linear FEF25-75 and PEF equations
                // positive, since they reach zero near heights of 79.2 and 81.2 respectively.
                if (patient.Height < 90.0f)
                {
                    return null;
                }
                if (patient.Height > 200.0f)
                {
                    return null;
                }
                // Child equations take the height as given, with no division by 100 as in the
                // adult formula.
                double poli = patient.Height;
                switch (patient.Gender)
                {
                    case Gender.Male:
                        {
                            double polgRet;
                            double polgLowerLimit;
                            double polgUpperLimit;
                            double polgRsd;
                            switch (index)
                            {
                                case SpirometryParameter.Fvc:
                                case SpirometryParameter.Vc:
                                    {
                                        // Power law in height: for a boy of 150 cm, 0.0044 *
                                        // 150^2.67 ≈ 2842, which divided by 1000 gives about 2.84,
                                        // with limits about 2.23 to 3.45.
                                        polgRet = 0.0044 * Math.Pow(poli, 2.67) / 1000.0;
                                        polgLowerLimit = polgRet - polgRet * 0.13 * 1.645;
                                        polgUpperLimit = polgRet + polgRet * 0.13 * 1.645;
                                        // The deviation is 13% of the prediction, and the limits
                                        // lie 1.645 such deviations on either side. The 0.088 and
                                        // 0.329 cases below follow the same pattern.
                                        polgRsd = polgRet * 0.13;
                                        // CreateNormalValueWithoutFactor skips the override, so
                                        // child volumes are not multiplied by patient.Factor.
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                // For a boy of 150 cm, 0.0021 * 150^2.8 / 1000 ≈ 2.60, with limits
                                // about 2.23 to 2.98 from the 8.8% deviation.
                                case SpirometryParameter.Fev1:
                                    {
                                        polgRet = 0.0021 * Math.Pow(poli, 2.8) / 1000.0; ;
                                        polgLowerLimit = polgRet - polgRet * 0.088 * 1.645;
                                        polgUpperLimit = polgRet + polgRet * 0.088 * 1.645;
                                        polgRsd = polgRet * 0.088;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                case SpirometryParameter.Fef2575:
                                    {
                                        // Linear flow equation: at 150 cm, (-207.7 + 2.621*150)/60
                                        // ≈ 3.09, with limits about 1.42 to 4.76 and deviation
                                        // about 1.02.
                                        polgRet = (-207.7 + 2.621 * poli) / 60.0;
                                        polgLowerLimit = polgRet - polgRet * 0.329 * 1.645;
                                        polgUpperLimit = polgRet + polgRet * 0.329 * 1.645;
                                        polgRsd = polgRet * 0.329;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                case SpirometryParameter.Pef:
                                    {
                                        // At 150 cm, (-425.5714 + 5.2428*150)/60 ≈ 6.01, with
                                        // limits about 4.73 to 7.30.
                                        polgRet = (-425.5714 + 5.2428 * poli) / 60.0;
                                        polgLowerLimit = polgRet - polgRet * 0.13 * 1.645;
                                        polgUpperLimit = polgRet + polgRet * 0.13 * 1.645;
                                        polgRsd = polgRet * 0.13;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                case SpirometryParameter.Fev1Fvc:
                                    {
                                        // The ratio divides the male FEV1 power law by the male
                                        // FVC power law and multiplies by 100. At 150 cm,
                                        // 0.0021*150^2.8 / (0.0044*150^2.67) * 100 ≈ 91.5.
                                        polgRet = 0.0021 * Math.Pow(poli, 2.8) / (0.0044 * Math.Pow(poli, 2.67)) * 100.0;
                                        // The lower limit is 90% of the ratio and the deviation is
                                        // the remaining 10%, so at 150 cm these are about 82.4 and
                                        // 9.2.
                                        polgLowerLimit = polgRet * 0.9;
                                        polgUpperLimit = 0.0;
                                        polgRsd = polgRet - polgLowerLimit;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                // EVC and IVC reuse the male VC/FVC power law unchanged.
                                case SpirometryParameter.Evc:
                                case SpirometryParameter.Ivc:
                                    {
                                        polgRet = 0.0044 * Math.Pow(poli, 2.67) / 1000.0;
                                        polgLowerLimit = polgRet - polgRet * 0.13 * 1.645;
                                        polgUpperLimit = polgRet + polgRet * 0.13 * 1.645;
                                        polgRsd = polgRet * 0.13;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                default:
                                    {
                                        return null;
                                    }
                            }
                        }

                    case Gender.Female:
                        {
                            double polgRet;
                            double polgLowerLimit;
                            double polgUpperLimit;
                            double polgRsd;
                            switch (index)
                            {
                                case SpirometryParameter.Fvc:
                                case SpirometryParameter.Vc:
                                    {
                                        // The female VC/FVC uses its own power law, while FEV1 and
                                        // the flow equations are the same as the male ones.
                                        polgRet = 0.0033 * Math.Pow(poli, 2.72) / 1000.0;
                                        polgLowerLimit = polgRet - polgRet * 0.13 * 1.645;
                                        polgUpperLimit = polgRet + polgRet * 0.13 * 1.645;
                                        polgRsd = polgRet * 0.13;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                case SpirometryParameter.Fev1:
                                    {
                                        polgRet = 0.0021 * Math.Pow(poli, 2.8) / 1000.0; ;
                                        polgLowerLimit = polgRet - polgRet * 0.088 * 1.645;
                                        polgUpperLimit = polgRet + polgRet * 0.088 * 1.645;
                                        polgRsd = polgRet * 0.088;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                case SpirometryParameter.Fef2575:
                                    {
                                        polgRet = (-207.7 + 2.621 * poli) / 60.0;
                                        polgLowerLimit = polgRet - polgRet * 0.329 * 1.645;
                                        polgUpperLimit = polgRet + polgRet * 0.329 * 1.645;
                                        polgRsd = polgRet * 0.329;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                case SpirometryParameter.Pef:
                                    {
                                        polgRet = (-425.5714 + 5.2428 * poli) / 60.0;
                                        polgLowerLimit = polgRet - polgRet * 0.13 * 1.645;
                                        polgUpperLimit = polgRet + polgRet * 0.13 * 1.645;
                                        polgRsd = polgRet * 0.13;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                case SpirometryParameter.Fev1Fvc:
                                    {
                                        // The divisor must use the female FVC power law so that the
                                        // ratio stays consistent with the female Fvc case.
                                        polgRet = 0.0021 * Math.Pow(poli, 2.8) / (0.0033 * Math.Pow(poli, 2.72)) * 100.0;
                                        // At 150 cm the female ratio comes to about 95.0, giving a
                                        // lower limit of about 85.5.
                                        polgLowerLimit = polgRet * 0.9;
                                        polgUpperLimit = 0.0;
                                        polgRsd = polgRet - polgLowerLimit;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                case SpirometryParameter.Evc:
                                case SpirometryParameter.Ivc:
                                    {
                                        // EVC and IVC use the same female power law as FVC and VC,
                                        // about 2.74 at 150 cm.
                                        polgRet = 0.0033 * Math.Pow(poli, 2.72) / 1000.0;
                                        polgLowerLimit = polgRet - polgRet * 0.13 * 1.645;
                                        polgUpperLimit = polgRet + polgRet * 0.13 * 1.645;
                                        polgRsd = polgRet * 0.13;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                default:
                                    {
                                        return null;
                                    }
                            }
                        }
                    // A gender other than Male or Female returns null here, because Unspecified
                    // was already rejected above.
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Builds the full list for one patient by calling GetNormal once for every value of
        /// SpirometryParameter and dropping the nulls. A patient that IsInRange rejects therefore
        /// gets an empty list, not null.
        /// </summary>
        public override NormalValueList CreateList(IPatient patient)
        {
            NormalValueList normalValues = new NormalValueList();
            normalValues.SetId = NormalValueSetType.Eccs;
            normalValues.SetName = GetName();
            // Results keep the order in which Enum.GetValues returns the parameters, which is
            // sorted by their numeric values.
            normalValues.AddRange((from SpirometryParameter param in Enum.GetValues(typeof(SpirometryParameter)) select GetNormal(param, patient)).Where<NormalValue>(
                delegate (NormalValue normalValue)
                {
                    return normalValue != null;
                }));
            return normalValues;
        }

        /// <summary>
        /// Scales the volume parameters FVC, VC, FIVC, EVC and IVC by patient.Factor, applying the
        /// same factor to value, both limits and deviation so the band keeps its proportions. Every
        /// other parameter goes to the base class as given.
        /// </summary>
        protected override NormalValue CreateNormalValue(SpirometryParameter parameter, IPatient patient, double value, double lowerLimit, double upperLimit, double sDev, string FORM)
        {
            switch (parameter)
            {
                case SpirometryParameter.Fvc:
                case SpirometryParameter.Vc:
                case SpirometryParameter.Fivc:
                case SpirometryParameter.Evc:
                case SpirometryParameter.Ivc:
                    {
                        // With Factor 0.9, the adult male FVC of 4.514 becomes about 4.063, and
                        // its limits 3.514 and 5.514 become about 3.163 and 4.963.
                        double patFactVal = value * patient.Factor;
                        double patFactLower = lowerLimit * patient.Factor;
                        double patFactUpper = upperLimit * patient.Factor;
                        double patFactRsd = sDev * patient.Factor;
                        return base.CreateNormalValue(parameter, patient, patFactVal, patFactLower, patFactUpper, patFactRsd, FORM);
                    }
                default:
                    return base.CreateNormalValue(parameter, patient, value, lowerLimit, upperLimit, sDev, FORM);
            }
        }

        /// <summary>
        /// Calls the base CreateNormalValue directly and bypasses the override above, so no Factor
        /// scaling is applied. The child branch of GetNormal uses it for its results.
        /// </summary>
        protected NormalValue CreateNormalValueWithoutFactor(SpirometryParameter parameter, IPatient patient, double value, double lowerLimit, double upperLimit, double sDev, string FORM)
        {
            return base.CreateNormalValue(parameter, patient, value, lowerLimit, upperLimit, sDev, FORM);
        }
    }
}
