/*
 * Gives NHANES III predicted spirometry values from one quadratic equation in age and height. The
 * four coefficients are chosen by gender, by ethnic group (AfroCaribbean, Hispanic or every other
 * origin), by a child/adult age cutoff and by the parameter. Only FEV1, FEV6, FVC, PEF and
 * FEF25-75 are covered; any other parameter, or an unspecified gender, yields null. The result is
 * built through the base class's linear CreateNormalValue with the "LIN" form, and its lower
 * limit, upper limit and SD are all 0.
 */
namespace LorveTor.Business.Spirometry.NormalValues
{
    public class NHanesNormalValueSet : NormalValueSetBase
    {
        /// <summary>
        /// Returns a fixed display name, unlike NormalValueSetTranslator, which reads names from
        /// resources.
        /// </summary>
        public override string GetName()
        {
            return "NHANES III";
        }

        /// <summary>
        /// No age or height bounds are checked here, so any patient with a known gender gets a
        /// prediction for the five covered parameters.
        /// </summary>
        public override NormalValue GetNormal(SpirometryParameter index, IPatient patient)
        {
            // Unspecified gender has no coefficient table and returns null before any lookup.
            if (patient.Gender == Gender.Unspecified) return null;

            // invoke linear calculation
            double intercept = 0;
            double ageCoef = 0;
            double ageSquaredCoef = 0;
            double heightSquaredCoef = 0;
            // Three nested selections pick one coefficient row: gender, then ethnic origin, then
            // the age band, then the parameter inside that band.
            switch (patient.Gender)
            {
                case Gender.Male:
                    // For males, AfroCaribbean and Hispanic have their own tables; every other
                    // origin value, including the GLI ones, uses the default table.
                    switch (patient.EthnicOrigin)
                    {
                        case EthnicOrigin.AfroCaribbean:
                            // Males switch from the child to the adult equations at age 20: 19.9
                            // still uses the child row, 20 uses the adult row.
                            if (patient.Age < 20)
                            {
                                // Any parameter outside the five listed cases returns null
                                // immediately rather than a zero prediction.
                                switch (index)
                                {
                                    case SpirometryParameter.Fev1:
                                        intercept = -0.70480;
                                        ageCoef = -0.05711;
                                        ageSquaredCoef = 0.004316;
                                        heightSquaredCoef = 0.000131940;
                                        break;
                                    // Within each gender and ethnic group, a parameter's height²
                                    // coefficient is identical in the child and adult tables; only
                                    // the intercept and age terms change at the cutoff.
                                    case SpirometryParameter.Fev6:
                                        intercept = -0.55250;
                                        ageCoef = -0.14107;
                                        ageSquaredCoef = 0.007241;
                                        heightSquaredCoef = 0.000164290;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        intercept = -0.49710;
                                        ageCoef = -0.15497;
                                        ageSquaredCoef = 0.007701;
                                        heightSquaredCoef = 0.000166430;
                                        break;
                                    case SpirometryParameter.Pef:
                                        intercept = -0.26840;
                                        ageCoef = -0.28016;
                                        ageSquaredCoef = 0.018202;
                                        heightSquaredCoef = 0.000273330;
                                        break;
                                    // FEF25-75 for AfroCaribbean boys has no age² term, so it
                                    // rises linearly with age: at 15 years and 170 tall, -1.1627 +
                                    // 1.8471 + 3.0232 = 3.71.
                                    case SpirometryParameter.Fef2575:
                                        intercept = -1.16270;
                                        ageCoef = 0.12314;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000104610;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            else
                            {
                                // Every AfroCaribbean adult male row has a zero age² coefficient,
                                // so these predictions fall linearly with age.
                                switch (index)
                                {
                                    case SpirometryParameter.Fev1:                                        
                                        intercept = 0.34110;
                                        ageCoef = -0.02309;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000131940;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        intercept = -0.05470;
                                        ageCoef = -0.02114;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000164290;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        // Adult AfroCaribbean male FVC at age 40 and 180 tall:
                                        // -0.1517 - 0.7284 + 5.3923 = 4.51.
                                        intercept = -0.15170;
                                        ageCoef = -0.01821;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000166430;
                                        break;
                                    case SpirometryParameter.Pef:
                                        intercept = 2.22570;
                                        ageCoef = -0.04082;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000273330;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        intercept = 2.14770;
                                        ageCoef = -0.04238;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000104610;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            break;
                        // Hispanic males use their own coefficients, with the same age-20 cutoff
                        // as the other male groups.
                        case EthnicOrigin.Hispanic:
                            if (patient.Age < 20)
                            {
                                switch (index)
                                {
                                    case SpirometryParameter.Fev1:
                                        intercept = -0.82180;
                                        ageCoef = -0.04248;
                                        ageSquaredCoef = 0.004291;
                                        heightSquaredCoef = 0.000151040;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        intercept = -0.66460;
                                        ageCoef = -0.11270;
                                        ageSquaredCoef = 0.007306;
                                        heightSquaredCoef = 0.000178400;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        intercept = -0.75710;
                                        ageCoef = -0.09520;
                                        ageSquaredCoef = 0.006619;
                                        heightSquaredCoef = 0.000178230;
                                        break;
                                    // Hispanic boy's PEF at age 10 and 140 tall: -0.9537 - 1.9602
                                    // + 1.4497 + 5.9276 = 4.46.
                                    case SpirometryParameter.Pef:
                                        intercept = -0.95370;
                                        ageCoef = -0.19602;
                                        ageSquaredCoef = 0.014497;
                                        heightSquaredCoef = 0.000302430;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        intercept = -1.35920;
                                        ageCoef = 0.10529;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000144730;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            else
                            {
                                // In the adult Hispanic male rows, only FVC and PEF carry a
                                // negative age² term; FEV1, FEV6 and FEF25-75 are linear in age.
                                switch (index)
                                {
                                    case SpirometryParameter.Fev1:
                                        intercept = 0.63060;
                                        ageCoef = -0.02928;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000151040;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        intercept = 0.57570;
                                        ageCoef = -0.02860;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000178400;
                                        break;
                                    // Adult Hispanic male FVC at age 50 and 170 tall: 0.2376 -
                                    // 0.4455 - 0.4550 + 5.1508 = 4.49.
                                    case SpirometryParameter.Fvc:
                                        intercept = 0.23760;
                                        ageCoef = -0.00891;
                                        ageSquaredCoef = -0.000182;
                                        heightSquaredCoef = 0.000178230;
                                        break;
                                    case SpirometryParameter.Pef:
                                        intercept = 0.08700;
                                        ageCoef = 0.06580;
                                        ageSquaredCoef = -0.001195;
                                        heightSquaredCoef = 0.000302430;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        intercept = 1.75030;
                                        ageCoef = -0.05018;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000144730;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            break;
                        // The default branch catches every male origin not handled above, so a new
                        // ethnic value silently gets these coefficients.
                        default:
                            // Default-group boys under 20 use a quadratic age term in every row
                            // except FEF25-75.
                            if (patient.Age < 20)
                            {
                                switch (index)
                                {
                                    // FEV1 for a 12-year-old boy 150 tall: -0.7453 - 0.4927 +
                                    // 0.6447 + 3.1721 = 2.58.
                                    case SpirometryParameter.Fev1:
                                        intercept = -0.74530;
                                        ageCoef = -0.04106;
                                        ageSquaredCoef = 0.004477;
                                        heightSquaredCoef = 0.000140980;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        intercept = -0.31190;
                                        ageCoef = -0.18612;
                                        ageSquaredCoef = 0.009717;
                                        heightSquaredCoef = 0.000181880;
                                        break;
                                    // FVC for a 16-year-old boy 175 tall: -0.2584 - 3.2664 +
                                    // 2.5940 + 5.7091 = 4.78.
                                    case SpirometryParameter.Fvc:
                                        intercept = -0.25840;
                                        ageCoef = -0.20415;
                                        ageSquaredCoef = 0.010133;
                                        heightSquaredCoef = 0.000186420;
                                        break;
                                    case SpirometryParameter.Pef:
                                        intercept = -0.59620;
                                        ageCoef = -0.12357;
                                        ageSquaredCoef = 0.013135;
                                        heightSquaredCoef = 0.000249620;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        intercept = -1.08630;
                                        ageCoef = 0.13939;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000103450;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            else
                            {
                                // Adult default-group males under the existing formula comment
                                // below: each row except FEF25-75 has a negative age² term.
                                switch (index)
                                {
                                    case SpirometryParameter.Fev1:
                                        intercept = 0.55360;
                                        ageCoef = -0.01303;
                                        ageSquaredCoef = -0.000172;
                                        heightSquaredCoef = 0.000140980;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        intercept = 0.11020;
                                        ageCoef = -0.00842;
                                        ageSquaredCoef = -0.000223;
                                        heightSquaredCoef = 0.000181880;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        intercept = -0.19330;
                                        ageCoef = 0.00064;
                                        ageSquaredCoef = -0.000269;
                                        heightSquaredCoef = 0.000186420;
                                        break;
                                    // PEF for a default-group man aged 30 and 180 tall: 1.0523 +
                                    // 2.4816 - 1.1709 + 8.0877 = 10.45.
                                    case SpirometryParameter.Pef:
                                        intercept = 1.05230;
                                        ageCoef = 0.08272;
                                        ageSquaredCoef = -0.001301;
                                        heightSquaredCoef = 0.000249620;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        intercept = 2.70060;
                                        ageCoef = -0.04995;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000103450;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            break;
                    }
                    // Leaves the gender switch once male coefficients are set; the shared formula
                    // below then applies.
                    break;
                // Females switch from the child to the adult equations at 18 rather than 20: a
                // 17.9-year-old uses the child row.
                case Gender.Female:
                    switch (patient.EthnicOrigin)
                    {
                        // AfroCaribbean females use their own table, with the age-18 cutoff.
                        case EthnicOrigin.AfroCaribbean:
                            if (patient.Age < 18)
                            {
                                switch (index)
                                {
                                    // AfroCaribbean girl's FEV1 at age 12 and 150 tall has no age²
                                    // term: -0.963 + 0.6959 + 2.4404 = 2.17.
                                    case SpirometryParameter.Fev1:
                                        intercept = -0.96300;
                                        ageCoef = 0.05799;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000108460;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        intercept = -0.63700;
                                        ageCoef = -0.04243;
                                        ageSquaredCoef = 0.003508;
                                        heightSquaredCoef = 0.000134970;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        intercept = -0.61660;
                                        ageCoef = -0.04687;
                                        ageSquaredCoef = 0.003602;
                                        heightSquaredCoef = 0.000136060;
                                        break;
                                    case SpirometryParameter.Pef:
                                        intercept = -1.23980;
                                        ageCoef = 0.16375;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000197460;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        intercept = -2.53790;
                                        ageCoef = 0.43755;
                                        ageSquaredCoef = -0.012154;
                                        heightSquaredCoef = 0.000085720;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            else
                            {
                                switch (index)
                                {
                                    case SpirometryParameter.Fev1:
                                        intercept = 0.34330;
                                        ageCoef = -0.01283;
                                        ageSquaredCoef = -0.000097;
                                        heightSquaredCoef = 0.000108460;
                                        break;
                                    // Adult AfroCaribbean female FEV6 at age 40 and 165 tall:
                                    // -0.1981 + 0.0188 - 0.368 + 3.6746 = 3.13.
                                    case SpirometryParameter.Fev6:
                                        intercept = -0.19810;
                                        ageCoef = 0.00047;
                                        ageSquaredCoef = -0.000230;
                                        heightSquaredCoef = 0.000134970;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        intercept = -0.30390;
                                        ageCoef = 0.00536;
                                        ageSquaredCoef = -0.000265;
                                        heightSquaredCoef = 0.000136060;
                                        break;
                                    case SpirometryParameter.Pef:
                                        intercept = 1.35970;
                                        ageCoef = 0.03458;
                                        ageSquaredCoef = -0.000847;
                                        heightSquaredCoef = 0.000197460;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        intercept = 2.08280;
                                        ageCoef = -0.03793;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000085720;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            break;
                        // Hispanic females use their own coefficients, with the same age-18
                        // cutoff.
                        case EthnicOrigin.Hispanic:
                            if (patient.Age < 18)
                            {
                                switch (index)
                                {
                                    // FEV1, FEV6 and FVC for Hispanic girls are linear in age; PEF
                                    // and FEF25-75 add a negative age² term.
                                    case SpirometryParameter.Fev1:
                                        intercept = -0.96410;
                                        ageCoef = 0.06490;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000121540;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        intercept = -1.24100;
                                        ageCoef = 0.07625;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000141060;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        intercept = -1.25070;
                                        ageCoef = 0.07501;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000142460;
                                        break;
                                    // Hispanic girl's PEF at age 14 and 160 tall: -3.2549 + 6.6493
                                    // - 2.5858 + 5.6840 = 6.49.
                                    case SpirometryParameter.Pef:
                                        intercept = -3.25490;
                                        ageCoef = 0.47495;
                                        ageSquaredCoef = -0.013193;
                                        heightSquaredCoef = 0.000222030;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        intercept = -2.18250;
                                        ageCoef = 0.42451;
                                        ageSquaredCoef = -0.012415;
                                        heightSquaredCoef = 0.000096100;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            else
                            {
                                switch (index)
                                {
                                    case SpirometryParameter.Fev1:
                                        intercept = 0.45290;
                                        ageCoef = -0.01178;
                                        ageSquaredCoef = -0.000113;
                                        heightSquaredCoef = 0.000121540;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        intercept = 0.20330;
                                        ageCoef = 0.00020;
                                        ageSquaredCoef = -0.000232;
                                        heightSquaredCoef = 0.000141060;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        intercept = 0.12100;
                                        ageCoef = 0.00307;
                                        ageSquaredCoef = -0.000237;
                                        heightSquaredCoef = 0.000142460;
                                        break;
                                    case SpirometryParameter.Pef:
                                        intercept = 0.24010;
                                        ageCoef = 0.06174;
                                        ageSquaredCoef = -0.001023;
                                        heightSquaredCoef = 0.000222030;
                                        break;
                                    // Adult Hispanic female FEF25-75 at age 30 and 160 tall:
                                    // 1.7456 - 0.3585 - 0.2619 + 2.4602 = 3.59.
                                    case SpirometryParameter.Fef2575:
                                        intercept = 1.74560;
                                        ageCoef = -0.01195;
                                        ageSquaredCoef = -0.000291;
                                        heightSquaredCoef = 0.000096100;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            break;
                        // Every female origin other than AfroCaribbean and Hispanic lands here.
                        default:
                            // Default-group girls under 18 use linear age terms for FEV1, FEV6 and
                            // FVC, and quadratic ones for PEF and FEF25-75.
                            if (patient.Age < 18)
                            {
                                switch (index)
                                {
                                    case SpirometryParameter.Fev1:
                                        intercept = -0.87100;
                                        ageCoef = 0.06537;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000114960;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        intercept = -1.19250;
                                        ageCoef = 0.06544;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000143950;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        intercept = -1.20820;
                                        ageCoef = 0.05916;
                                        ageSquaredCoef = 0;
                                        heightSquaredCoef = 0.000148150;
                                        break;
                                    case SpirometryParameter.Pef:
                                        intercept = -3.61810;
                                        ageCoef = 0.60644;
                                        ageSquaredCoef = -0.016846;
                                        heightSquaredCoef = 0.000186230;
                                        break;
                                    // FEF25-75 for a 10-year-old girl 140 tall: -2.5284 + 5.249 -
                                    // 1.5309 + 1.3685 = 2.56.
                                    case SpirometryParameter.Fef2575:
                                        intercept = -2.52840;
                                        ageCoef = 0.52490;
                                        ageSquaredCoef = -0.015309;
                                        heightSquaredCoef = 0.000069820;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            else
                            {
                                switch (index)
                                {
                                    case SpirometryParameter.Fev1:
                                        intercept = 0.43330;
                                        ageCoef = -0.00361;
                                        ageSquaredCoef = -0.000194;
                                        heightSquaredCoef = 0.000114960;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        intercept = -0.13730;
                                        ageCoef = 0.01317;
                                        ageSquaredCoef = -0.000352;
                                        heightSquaredCoef = 0.000143950;
                                        break;
                                    // FVC for a default-group woman aged 60 and 160 tall: -0.356 +
                                    // 1.122 - 1.3752 + 3.7926 = 3.18.
                                    case SpirometryParameter.Fvc:
                                        intercept = -0.35600;
                                        ageCoef = 0.01870;
                                        ageSquaredCoef = -0.000382;
                                        heightSquaredCoef = 0.000148150;
                                        break;
                                    case SpirometryParameter.Pef:
                                        intercept = 0.92670;
                                        ageCoef = 0.06929;
                                        ageSquaredCoef = -0.001031;
                                        heightSquaredCoef = 0.000186230;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        intercept = 2.36700;
                                        ageCoef = -0.01904;
                                        ageSquaredCoef = -0.000200;
                                        heightSquaredCoef = 0.000069820;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            break;
                    }
                    break;
            }
            // Predicted value = intercept + ageCoef * age + ageSquaredCoef * age² +
            // heightSquaredCoef * height², with height in centimetres; for FEV1 in an adult male in
            // the default group, aged 40 and 175 cm: 0.5536 - 0.5212 - 0.2752 + 4.3175 = 4.07.
            double result = intercept + ageCoef * patient.Age + ageSquaredCoef * patient.Age * patient.Age + heightSquaredCoef * patient.Height * patient.Height;

            // Only the predicted value is returned; lower limit, upper limit and SD are passed as
            // 0, and the form string is "LIN".
            return CreateNormalValue(index, patient, result, 0, 0, 0, "LIN");
        }
    }
}
