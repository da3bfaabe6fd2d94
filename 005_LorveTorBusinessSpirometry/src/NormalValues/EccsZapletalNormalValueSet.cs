/*
 * Computes spirometry reference values under the set named "ECCS+ZAPLETAL". Patients aged 18 to 85
 * get the same linear height-and-age equations and coefficients as EccsNormalValueSet. Those aged
 * 6 to 17 get log-log height equations whose bands are symmetric on a logarithmic scale. IsInRange
 * and GetNormal share the same gender, age and height bounds, so a patient IsInRange rejects gets
 * null for every parameter and an empty list from CreateList. Adult results pass through the
 * CreateNormalValue override, which scales volume parameters by patient.Factor. Child results
 * bypass it through CreateNormalValueWithoutFactor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorveTor.Business.Spirometry.NormalValues
{
    public class EccsZapletalNormalValueSet : NormalValueSetBase
    {
        /// <summary>
        /// The returned string becomes the SetName of lists built by CreateList.
        /// </summary>
        public override string GetName()
        {
            return "ECCS+ZAPLETAL";
        }

        /// <summary>
        /// Reports whether GetNormal can produce values, and its bounds duplicate GetNormal's
        /// guards, so the two must be changed together. It starts from true and clears the flag on
        /// any failing check without returning early.
        /// </summary>
        public override bool IsInRange(IPatient pat)
        {
            bool result = true;
            if (pat.Gender.Equals(Gender.Unspecified))
            {
                result = false;
            }
            if (pat.Age > 85)
            {
                result = false;
            }
            // The minimum age here is 6, unlike the 5 of EccsNormalValueSet, so a 5-year-old is
            // rejected. Ages 6 and 85 themselves still pass.
            if (pat.Age < 6)
            {
                result = false;
            }
            //Erwachsene
            if (pat.Age >= 18)
            {
                // Age 18 and over takes the adult branch, with heights from 130 to 200 inclusive.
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
                // Children must measure 115 to 180 inclusive, so a 6-year-old shorter than 115 is
                // out of range even though the age passes.
                if (pat.Height < 115.0f)
                {
                    result = false;
                }
                if (pat.Height > 180.0f)
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the predicted value, limits and deviation for one parameter, or null when the
        /// patient fails the bounds IsInRange checks or the parameter has no equation. The adult
        /// branch mirrors EccsNormalValueSet, and the child branch uses power laws in height.
        /// </summary>
        public override NormalValue GetNormal(SpirometryParameter index, IPatient patient)
        {
            // The guards return null rather than extrapolating, so callers do not need to call
            // IsInRange first to avoid out-of-range values.
            if (patient.Gender.Equals(Gender.Unspecified))
            {
                return null;
            }
            if (patient.Age > 85)
            {
                return null;
            }
            if (patient.Age < 6)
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
                // Coefficients start at zero and are set by the switches below. Parameters without
                // coefficients return null before the coefficients are read.
                double heightCoef = 0;
                double ageCoef = 0;
                double polgConst = 0;
                double polgRsd = 0;
                double polgSDev = 0;
                double polgVal = 0;
                switch (patient.Gender)
                {
                    // Male and Female are the only genders with coefficients, because Unspecified
                    // never reaches this switch.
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
                            // FEV1/FVC has a zero height coefficient, so it depends on age only. A
                            // man of 60 gets 87.21 - 0.18*60 = 76.41, with limits 64.61 to 88.21.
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
                            // Male adult PEF example at 180 cm and 50 years: 6.14*1.8 - 0.043*50 +
                            // 0.15 = 9.052, with limits 7.062 to 11.042.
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
                            // VC, EVC and IVC share these coefficients and so get identical adult
                            // values.
                            case SpirometryParameter.Vc:
                            case SpirometryParameter.Evc:
                            case SpirometryParameter.Ivc:
                                heightCoef = 6.10;
                                ageCoef = -0.028;
                                polgConst = -4.65;
                                polgRsd = 0.92;
                                polgSDev = 0.56;
                                break;
                            // Any parameter not listed above ends here and is left out of
                            // CreateList's result.
                            default:
                                {
                                    return null;
                                }
                        }
                        break;
                    case Gender.Female:
                        switch (index)
                        {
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
                            // Female FEF25 example at 160 cm and 30 years: 3.22*1.6 - 0.025*30 +
                            // 1.60 = 6.002, with limits 3.782 to 8.222.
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

                // Ages 18 to 24 are raised to 25, so a 19-year-old and a 25-year-old get the same
                // prediction. Ages 25 to 85 are used as they are.
                ushort age = patient.Age;
                if (age >= 18 && age < 25)
                {
                    age = 25;
                }
                // The height is taken in cm and divided by 100 to get metres. heightCoef
                // multiplies height and ageCoef multiplies age. For a female FVC at 180 cm and 40
                // years: 4.43*1.8 - 0.026*40 - 2.89 = 4.044.
                polgVal = (heightCoef * patient.Height / 100.0 + ageCoef * age + polgConst);
                // The band is the prediction plus or minus polgRsd, and polgSDev travels
                // separately as the deviation. In the female FVC example above the limits are
                // 3.334 to 4.754 and the deviation 0.43.
                double lowerLimit = polgVal - polgRsd;
                double upperLimit = polgVal + polgRsd;
                // The virtual call reaches the override below, which multiplies FVC, VC, EVC and
                // IVC by patient.Factor.
                return CreateNormalValue(index, patient, polgVal, lowerLimit, upperLimit, polgSDev, "LIN");
            }
            else //Kinderwerte
            {
                // Child heights outside 115 to 180 return null before any logarithm is taken.
                if (patient.Height < 115.0f)
                {
                    return null;
                }
                if (patient.Height > 180.0f)
                {
                    return null;
                }
                // Children use the height as given, with no division by 100.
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
                                case SpirometryParameter.Vc:
                                case SpirometryParameter.Fvc:
                                    {
                                        // The log-log form equals 10^-2.9236 * height^2.936, which
                                        // at 150 cm is about 2920 before the division by 1000.
                                        polgRet = Math.Pow(10.0, ((-2.9236 + 2.9360 * Math.Log(poli, 10.0))));
                                        // The limits divide and multiply the raw value by the same
                                        // factor, 10^0.051324 ≈ 1.1254. They are therefore
                                        // symmetric on a log scale but not in absolute terms, and
                                        // at 150 cm they come to about 2.595 and 3.286.
                                        polgLowerLimit = polgRet / Math.Pow(10.0, 0.0513240) / 1000.0;
                                        polgUpperLimit = polgRet * Math.Pow(10.0, 0.0513240) / 1000.0;
                                        // The value is divided by 1000 only after both limits have
                                        // been taken from the undivided value. Dividing earlier
                                        // would scale the limits down twice, since they carry
                                        // their own division.
                                        polgRet = polgRet / 1000.0;
                                        // The deviation is recovered from the lower limit as if
                                        // that limit lay 1.645 deviations below the value: (2.920
                                        // - 2.595)/1.645 ≈ 0.198 at 150 cm. Because the band is
                                        // multiplicative, the upper limit lies farther above the
                                        // value than this deviation implies.
                                        polgRsd = (polgRet - polgLowerLimit) / 1.645;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }

                                case SpirometryParameter.Fev1:
                                    {
                                        // FEV1 follows the same steps with its own coefficients
                                        // and a wider factor, 10^0.06251 ≈ 1.155.
                                        polgRet = Math.Pow(10.0, ((-2.8652 + 2.8729 * Math.Log(poli, 10.0))));
                                        polgLowerLimit = polgRet / Math.Pow(10.0, 0.06251) / 1000.0;
                                        polgUpperLimit = polgRet * Math.Pow(10.0, 0.06251) / 1000.0;
                                        polgRet = polgRet / 1000.0;
                                        polgRsd = (polgRet - polgLowerLimit) / 1.645;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }

                                case SpirometryParameter.Fef2575:
                                    {
                                        // The flow equations have no division by 1000, so the
                                        // power-law result and its limits are used directly.
                                        polgRet = Math.Pow(10.0, ((-4.6651 + 2.3588 * Math.Log(poli, 10.0))));
                                        // At 150 cm the FEF25-75 value is about 2.94, and the
                                        // factor 10^0.122717 ≈ 1.327 gives limits about 2.21 and
                                        // 3.90 and a deviation of about 0.44.
                                        polgLowerLimit = polgRet / Math.Pow(10.0, 0.122717);
                                        polgUpperLimit = polgRet * Math.Pow(10.0, 0.122717);
                                        polgRsd = (polgRet - polgLowerLimit) / 1.645;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }

                                case SpirometryParameter.Pef:
                                    {
                                        // At 150 cm, 10^-4.3722 * 150^2.3422 ≈ 5.30, with limits
                                        // about 4.04 and 6.96 from the factor 10^0.1179465 ≈
                                        // 1.312, and a deviation of about 0.77.
                                        polgRet = Math.Pow(10.0, ((-4.3722 + 2.3422 * Math.Log(poli, 10.0))));
                                        polgLowerLimit = polgRet / Math.Pow(10.0, 0.1179465);
                                        polgUpperLimit = polgRet * Math.Pow(10.0, 0.1179465);
                                        polgRsd = (polgRet - polgLowerLimit) / 1.645;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }

                                // FEF75 has the widest factor of the male child equations,
                                // 10^0.143773 ≈ 1.392, so its upper limit is about 1.39 times the
                                // value and its lower limit about 0.72 times.
                                case SpirometryParameter.Fef75:
                                    {
                                        polgRet = Math.Pow(10.0, ((-4.5808 + 2.2116 * Math.Log(poli, 10.0))));
                                        polgLowerLimit = polgRet / Math.Pow(10.0, 0.143773);
                                        polgUpperLimit = polgRet * Math.Pow(10.0, 0.143773);
                                        polgRsd = (polgRet - polgLowerLimit) / 1.645;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }

                                case SpirometryParameter.Fef50:
                                    {
                                        polgRet = Math.Pow(10.0, ((-4.2168 + 2.1771 * Math.Log(poli, 10.0))));
                                        polgLowerLimit = polgRet / Math.Pow(10.0, 0.11334050);
                                        polgUpperLimit = polgRet * Math.Pow(10.0, 0.11334050);
                                        polgRsd = (polgRet - polgLowerLimit) / 1.645;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }

                                // FEF25 at 150 cm comes to about 4.69, above the FEF50 value of
                                // about 3.32 for the same height.
                                case SpirometryParameter.Fef25:
                                    {
                                        polgRet = Math.Pow(10.0, ((-4.0164 + 2.1541 * Math.Log(poli, 10.0))));
                                        polgLowerLimit = polgRet / Math.Pow(10.0, 0.115808);
                                        polgUpperLimit = polgRet * Math.Pow(10.0, 0.115808);
                                        polgRsd = (polgRet - polgLowerLimit) / 1.645;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }

                                case SpirometryParameter.Fev1Fvc:
                                    {
                                        // FEV1/FVC is linear in height and falls as height rises:
                                        // at 150 cm, 90.6043 - 0.04104*150 ≈ 84.45, with limits
                                        // about 76.98 to 91.92.
                                        polgRet = 90.6043 - 0.04104 * poli;
                                        polgLowerLimit = polgRet - 7.4683;
                                        polgUpperLimit = polgRet + 7.4683;
                                        // The deviation is fixed at 4.54 for every height, and the
                                        // ±7.4683 band equals 1.645 * 4.54.
                                        polgRsd = 4.54;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                case SpirometryParameter.Evc:
                                case SpirometryParameter.Ivc:
                                    {
                                        // EVC and IVC repeat the VC/FVC power law exactly, so all
                                        // four volume parameters get the same child value.
                                        polgRet = Math.Pow(10.0, ((-2.9236 + 2.9360 * Math.Log(poli, 10.0))));
                                        polgLowerLimit = polgRet / Math.Pow(10.0, 0.0513240) / 1000.0;
                                        polgUpperLimit = polgRet * Math.Pow(10.0, 0.0513240) / 1000.0;
                                        polgRet = polgRet / 1000.0;
                                        polgRsd = (polgRet - polgLowerLimit) / 1.645;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                default:
                                    {
                                        return null;
                                    }
                            }
                        }

                    // The female child block has its own VC, FVC and FEV1 equations. The flow and
                    // FEV1/FVC equations are the same as the male ones.
                    case Gender.Female:
                        {
                            double polgRet;
                            double polgLowerLimit;
                            double polgUpperLimit;
                            double polgRsd;
                            switch (index)
                            {
                                case SpirometryParameter.Vc:
                                case SpirometryParameter.Fvc:
                                    {
                                        // For girls the VC/FVC law is 10^-2.7040 * height^2.8181,
                                        // about 2.68 at 150 cm after division by 1000. The factor
                                        // 10^0.0735315 ≈ 1.184 gives limits about 2.26 and 3.18.
                                        polgRet = Math.Pow(10.0, ((-2.7040 + 2.8181 * Math.Log(poli, 10.0))));
                                        polgLowerLimit = polgRet / Math.Pow(10.0, 0.0735315) / 1000.0;
                                        polgUpperLimit = polgRet * Math.Pow(10.0, 0.0735315) / 1000.0;
                                        polgRet = polgRet / 1000.0;
                                        polgRsd = (polgRet - polgLowerLimit) / 1.645;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                case SpirometryParameter.Fev1:
                                    {
                                        // Girl FEV1 at 150 cm: 10^-2.6056 * 150^2.7413 ≈ 2.29
                                        // after division by 1000.
                                        polgRet = Math.Pow(10.0, ((-2.6056 + 2.7413 * Math.Log(poli, 10.0))));
                                        polgLowerLimit = polgRet / Math.Pow(10.0, 0.07945350) / 1000.0;
                                        polgUpperLimit = polgRet * Math.Pow(10.0, 0.07945350) / 1000.0;
                                        polgRet = polgRet / 1000.0;
                                        polgRsd = (polgRet - polgLowerLimit) / 1.645;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }

                                case SpirometryParameter.Fef2575:
                                    {
                                        polgRet = Math.Pow(10.0, ((-4.6651 + 2.3588 * Math.Log(poli, 10.0))));
                                        polgLowerLimit = polgRet / Math.Pow(10.0, 0.122717);
                                        polgUpperLimit = polgRet * Math.Pow(10.0, 0.122717);
                                        polgRsd = (polgRet - polgLowerLimit) / 1.645;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }

                                case SpirometryParameter.Pef:
                                    {
                                        polgRet = Math.Pow(10.0, ((-4.3722 + 2.3422 * Math.Log(poli, 10.0))));
                                        polgLowerLimit = polgRet / Math.Pow(10.0, 0.1179465);
                                        polgUpperLimit = polgRet * Math.Pow(10.0, 0.1179465);
                                        polgRsd = (polgRet - polgLowerLimit) / 1.645;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }

                                case SpirometryParameter.Fef75:
                                    {
                                        polgRet = Math.Pow(10.0, ((-4.5808 + 2.2116 * Math.Log(poli, 10.0))));
                                        polgLowerLimit = polgRet / Math.Pow(10.0, 0.143773);
                                        polgUpperLimit = polgRet * Math.Pow(10.0, 0.143773);
                                        polgRsd = (polgRet - polgLowerLimit) / 1.645;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }

                                case SpirometryParameter.Fef50:
                                    {
                                        polgRet = Math.Pow(10.0, ((-4.2168 + 2.1771 * Math.Log(poli, 10.0))));
                                        polgLowerLimit = polgRet / Math.Pow(10.0, 0.11334050);
                                        polgUpperLimit = polgRet * Math.Pow(10.0, 0.11334050);
                                        polgRsd = (polgRet - polgLowerLimit) / 1.645;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }

                                case SpirometryParameter.Fef25:
                                    {
                                        polgRet = Math.Pow(10.0, ((-4.0164 + 2.1541 * Math.Log(poli, 10.0))));
                                        polgLowerLimit = polgRet / Math.Pow(10.0, 0.115808);
                                        polgUpperLimit = polgRet * Math.Pow(10.0, 0.115808);
                                        polgRsd = (polgRet - polgLowerLimit) / 1.645;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }

                                case SpirometryParameter.Fev1Fvc:
                                    {
                                        polgRet = 90.6043 - 0.04104 * poli;
                                        polgLowerLimit = polgRet - 7.4683;
                                        polgUpperLimit = polgRet + 7.4683;
                                        polgRsd = 4.54;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                case SpirometryParameter.Evc:
                                case SpirometryParameter.Ivc:
                                    {
                                        // EVC and IVC reuse the girl VC/FVC law, so they match it
                                        // for every height.
                                        polgRet = Math.Pow(10.0, ((-2.7040 + 2.8181 * Math.Log(poli, 10.0))));
                                        polgLowerLimit = polgRet / Math.Pow(10.0, 0.0735315) / 1000.0;
                                        polgUpperLimit = polgRet * Math.Pow(10.0, 0.0735315) / 1000.0;
                                        polgRet = polgRet / 1000.0;
                                        polgRsd = (polgRet - polgLowerLimit) / 1.645;
                                        return CreateNormalValueWithoutFactor(index, patient, polgRet, polgLowerLimit, polgUpperLimit, polgRsd, "LIN");
                                    }
                                default:
                                    {
                                        return null;
                                    }
                            }
                        }
                    // A gender other than Male or Female returns null, because Unspecified was
                    // already rejected above.
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Builds the list by calling GetNormal for each SpirometryParameter value and keeping only
        /// the non-null results. An out-of-range patient gets an empty list rather than null.
        /// </summary>
        public override NormalValueList CreateList(IPatient patient)
        {
            NormalValueList normalValues = new NormalValueList();
            normalValues.SetId = NormalValueSetType.EccsZapletal;
            normalValues.SetName = GetName();
            // The results follow the order of Enum.GetValues, which sorts by underlying numeric
            // value.
            normalValues.AddRange((from SpirometryParameter param in Enum.GetValues(typeof(SpirometryParameter)) select GetNormal(param, patient)).Where<NormalValue>(
                delegate (NormalValue normalValue)
                {
                    return normalValue != null;
                }));
            return normalValues;
        }

        /// <summary>
        /// Multiplies the value, both limits and the deviation of the volume parameters FVC, VC,
        /// FIVC, EVC and IVC by patient.Factor, so the band scales with the value. Other parameters
        /// reach the base class unchanged. Within GetNormal, only the adult branch calls this
        /// method.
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
                        // The female adult FVC of 4.044 with Factor 0.95 becomes about 3.842, and
                        // its limits 3.334 and 4.754 become about 3.167 and 4.516.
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
        /// Passes its arguments straight to the base class and skips the override, so the child
        /// results of GetNormal are not multiplied by patient.Factor.
        /// </summary>
        protected NormalValue CreateNormalValueWithoutFactor(SpirometryParameter parameter, IPatient patient, double value, double lowerLimit, double upperLimit, double sDev, string FORM)
        {
            return base.CreateNormalValue(parameter, patient, value, lowerLimit, upperLimit, sDev, FORM);
        }
    }
}
