namespace LorveTor.Business.Spirometry.NormalValues
{
    public class NHanesNormalValueSet : NormalValueSetBase
    {
        public override string GetName()
        {
            return "NHANES III";
        }

        public override NormalValue GetNormal(SpirometryParameter index, IPatient patient)
        {
            // Only male and female have coefficients; for any other gender no value is returned.
            if (patient.Gender == Gender.Unspecified) return null;

            // invoke linear calculation
            double temp1 = 0;
            double temp2 = 0;
            double temp3 = 0;
            double temp4 = 0;
            // The coefficient sets are chosen by sex, then ethnic origin, then an age cut-off, and
            // every ethnic origin other than the two named ones uses the default branch.
            switch (patient.Gender)
            {
                case Gender.Male:
                    switch (patient.EthnicOrigin)
                    {
                        case EthnicOrigin.Hispanic:
                            // For males the child equations apply below age 20.
                            if (patient.Age < 20)
                            {
                                switch (index)
                                {
                                    case SpirometryParameter.Fev1:
                                        temp1 = -0.70480;
                                        temp2 = -0.05711;
                                        temp3 = 0.004316;
                                        temp4 = 0.000131940;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        temp1 = -0.55250;
                                        temp2 = -0.14107;
                                        temp3 = 0.007241;
                                        temp4 = 0.000164290;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        temp1 = -0.49710;
                                        temp2 = -0.15497;
                                        temp3 = 0.007701;
                                        temp4 = 0.000166430;
                                        break;
                                    case SpirometryParameter.Pef:
                                        temp1 = -0.26840;
                                        temp2 = -0.28016;
                                        temp3 = 0.018202;
                                        temp4 = 0.000273330;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        temp1 = -1.16270;
                                        temp2 = 0.12314;
                                        temp3 = 0;
                                        temp4 = 0.000104610;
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
                                        temp1 = 0.34110;
                                        temp2 = -0.02309;
                                        temp3 = 0;
                                        temp4 = 0.000131940;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        temp1 = -0.05470;
                                        temp2 = -0.02114;
                                        temp3 = 0;
                                        temp4 = 0.000164290;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        temp1 = -0.15170;
                                        temp2 = -0.01821;
                                        temp3 = 0;
                                        temp4 = 0.000166430;
                                        break;
                                    case SpirometryParameter.Pef:
                                        temp1 = 2.22570;
                                        temp2 = -0.04082;
                                        temp3 = 0;
                                        temp4 = 0.000273330;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        temp1 = 2.14770;
                                        temp2 = -0.04238;
                                        temp3 = 0;
                                        temp4 = 0.000104610;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            break;
                        case EthnicOrigin.AfroCaribbean:
                            if (patient.Age < 20)
                            {
                                switch (index)
                                {
                                    case SpirometryParameter.Fev1:
                                        temp1 = -0.82180;
                                        temp2 = -0.04248;
                                        temp3 = 0.004291;
                                        temp4 = 0.000151040;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        temp1 = -0.66460;
                                        temp2 = -0.11270;
                                        temp3 = 0.007306;
                                        temp4 = 0.000178400;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        temp1 = -0.75710;
                                        temp2 = -0.09520;
                                        temp3 = 0.006619;
                                        temp4 = 0.000178230;
                                        break;
                                    case SpirometryParameter.Pef:
                                        temp1 = -0.95370;
                                        temp2 = -0.19602;
                                        temp3 = 0.014497;
                                        temp4 = 0.000302430;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        temp1 = -1.35920;
                                        temp2 = 0.10529;
                                        temp3 = 0;
                                        temp4 = 0.000144730;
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
                                        temp1 = 0.63060;
                                        temp2 = -0.02928;
                                        temp3 = 0;
                                        temp4 = 0.000151040;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        temp1 = 0.57570;
                                        temp2 = -0.02860;
                                        temp3 = 0;
                                        temp4 = 0.000178400;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        temp1 = 0.23760;
                                        temp2 = -0.00891;
                                        temp3 = -0.000182;
                                        temp4 = 0.000178230;
                                        break;
                                    case SpirometryParameter.Pef:
                                        temp1 = 0.08700;
                                        temp2 = 0.06580;
                                        temp3 = -0.001195;
                                        temp4 = 0.000302430;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        temp1 = 1.75030;
                                        temp2 = -0.05018;
                                        temp3 = 0;
                                        temp4 = 0.000144730;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            break;
                        default:
                            if (patient.Age < 20)
                            {
                                switch (index)
                                {
                                    case SpirometryParameter.Fev1:
                                        temp1 = -0.74530;
                                        temp2 = -0.04106;
                                        temp3 = 0.004477;
                                        temp4 = 0.000140980;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        temp1 = -0.31190;
                                        temp2 = -0.18612;
                                        temp3 = 0.009717;
                                        temp4 = 0.000181880;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        temp1 = -0.25840;
                                        temp2 = -0.20415;
                                        temp3 = 0.010133;
                                        temp4 = 0.000186420;
                                        break;
                                    case SpirometryParameter.Pef:
                                        temp1 = -0.59620;
                                        temp2 = -0.12357;
                                        temp3 = 0.013135;
                                        temp4 = 0.000249620;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        temp1 = -1.08630;
                                        temp2 = 0.13939;
                                        temp3 = 0;
                                        temp4 = 0.000103450;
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
                                        temp1 = 0.55360;
                                        temp2 = -0.01303;
                                        temp3 = -0.000172;
                                        temp4 = 0.000140980;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        temp1 = 0.11020;
                                        temp2 = -0.00842;
                                        temp3 = -0.000223;
                                        temp4 = 0.000181880;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        temp1 = -0.19330;
                                        temp2 = 0.00064;
                                        temp3 = -0.000269;
                                        temp4 = 0.000186420;
                                        break;
                                    case SpirometryParameter.Pef:
                                        temp1 = 1.05230;
                                        temp2 = 0.08272;
                                        temp3 = -0.001301;
                                        temp4 = 0.000249620;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        temp1 = 2.70060;
                                        temp2 = -0.04995;
                                        temp3 = 0;
                                        temp4 = 0.000103450;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            break;
                    }
                    break;
                case Gender.Female:
                    switch (patient.EthnicOrigin)
                    {
                        case EthnicOrigin.Hispanic:
                            // For females the child equations apply below 18, not 20 as for males.
                            if (patient.Age < 18)
                            {
                                switch (index)
                                {
                                    case SpirometryParameter.Fev1:
                                        temp1 = -0.96300;
                                        temp2 = 0.05799;
                                        temp3 = 0;
                                        temp4 = 0.000108460;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        temp1 = -0.63700;
                                        temp2 = -0.04243;
                                        temp3 = 0.003508;
                                        temp4 = 0.000134970;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        temp1 = -0.61660;
                                        temp2 = -0.04687;
                                        temp3 = 0.003602;
                                        temp4 = 0.000136060;
                                        break;
                                    case SpirometryParameter.Pef:
                                        temp1 = -1.23980;
                                        temp2 = 0.16375;
                                        temp3 = 0;
                                        temp4 = 0.000197460;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        temp1 = -2.53790;
                                        temp2 = 0.43755;
                                        temp3 = -0.012154;
                                        temp4 = 0.000085720;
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
                                        temp1 = 0.34330;
                                        temp2 = -0.01283;
                                        temp3 = -0.000097;
                                        temp4 = 0.000108460;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        temp1 = -0.19810;
                                        temp2 = 0.00047;
                                        temp3 = -0.000230;
                                        temp4 = 0.000134970;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        temp1 = -0.30390;
                                        temp2 = 0.00536;
                                        temp3 = -0.000265;
                                        temp4 = 0.000136060;
                                        break;
                                    case SpirometryParameter.Pef:
                                        temp1 = 1.35970;
                                        temp2 = 0.03458;
                                        temp3 = -0.000847;
                                        temp4 = 0.000197460;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        temp1 = 2.08280;
                                        temp2 = -0.03793;
                                        temp3 = 0;
                                        temp4 = 0.000085720;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            break;
                        case EthnicOrigin.AfroCaribbean:
                            if (patient.Age < 18)
                            {
                                switch (index)
                                {
                                    case SpirometryParameter.Fev1:
                                        temp1 = -0.96410;
                                        temp2 = -0.06490;
                                        temp3 = 0;
                                        temp4 = 0.000121540;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        temp1 = -1.24100;
                                        temp2 = 0.07625;
                                        temp3 = 0;
                                        temp4 = 0.000141060;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        temp1 = -1.25070;
                                        temp2 = 0.07501;
                                        temp3 = 0;
                                        temp4 = 0.000142460;
                                        break;
                                    case SpirometryParameter.Pef:
                                        temp1 = -3.25490;
                                        temp2 = 0.47495;
                                        temp3 = -0.013193;
                                        temp4 = 0.000222030;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        temp1 = -2.18250;
                                        temp2 = 0.42451;
                                        temp3 = -0.012415;
                                        temp4 = 0.000096100;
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
                                        temp1 = 0.45290;
                                        temp2 = -0.01178;
                                        temp3 = -0.000113;
                                        temp4 = 0.000121540;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        temp1 = 0.20330;
                                        temp2 = 0.00020;
                                        temp3 = -0.000232;
                                        temp4 = 0.000141060;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        temp1 = 0.12100;
                                        temp2 = 0.00307;
                                        temp3 = -0.000237;
                                        temp4 = 0.000142460;
                                        break;
                                    case SpirometryParameter.Pef:
                                        temp1 = 0.24010;
                                        temp2 = 0.06174;
                                        temp3 = -0.001023;
                                        temp4 = 0.000222030;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        temp1 = 1.74560;
                                        temp2 = -0.01195;
                                        temp3 = -0.000291;
                                        temp4 = 0.000096100;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            break;
                        default:
                            if (patient.Age < 18)
                            {
                                switch (index)
                                {
                                    case SpirometryParameter.Fev1:
                                        temp1 = -0.87100;
                                        temp2 = 0.06537;
                                        temp3 = 0;
                                        temp4 = 0.000114960;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        temp1 = -1.19250;
                                        temp2 = 0.06544;
                                        temp3 = 0;
                                        temp4 = 0.000143950;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        temp1 = -1.20820;
                                        temp2 = 0.05916;
                                        temp3 = 0;
                                        temp4 = 0.000148150;
                                        break;
                                    case SpirometryParameter.Pef:
                                        temp1 = -3.61810;
                                        temp2 = 0.60644;
                                        temp3 = -0.016846;
                                        temp4 = 0.000186230;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        temp1 = -2.52840;
                                        temp2 = 0.52490;
                                        temp3 = -0.015309;
                                        temp4 = 0.000069820;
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
                                        temp1 = 0.43330;
                                        temp2 = -0.00361;
                                        temp3 = -0.000194;
                                        temp4 = 0.000114960;
                                        break;
                                    case SpirometryParameter.Fev6:
                                        temp1 = -0.13730;
                                        temp2 = 0.01317;
                                        temp3 = -0.000352;
                                        temp4 = 0.000143950;
                                        break;
                                    case SpirometryParameter.Fvc:
                                        temp1 = -0.35600;
                                        temp2 = 0.01870;
                                        temp3 = -0.000382;
                                        temp4 = 0.000148150;
                                        break;
                                    case SpirometryParameter.Pef:
                                        temp1 = 0.92670;
                                        temp2 = 0.06929;
                                        temp3 = -0.001031;
                                        temp4 = 0.000186230;
                                        break;
                                    case SpirometryParameter.Fef2575:
                                        temp1 = 2.36700;
                                        temp2 = -0.01904;
                                        temp3 = -0.000200;
                                        temp4 = 0.000023020;
                                        break;
                                    default:
                                        return null;
                                }
                            }
                            break;
                    }
                    break;
            }
            // Predicted value = temp1 + temp2 * age + temp3 * age² + temp4 * height², with height
            // in centimetres; for FEV1 in an adult male in the default group, aged 40 and 175 cm:
            // 0.5536 - 0.5212 - 0.2752 + 4.3175 = 4.07.
            double result = temp1 + temp2 * patient.Age + temp3 * patient.Age * patient.Age + temp4 * patient.Height * patient.Height;

            // The limits and the standard deviation are passed as 0, so this set gives a predicted
            // value only.
            return CreateNormalValue(index, patient, result, 0, 0, 0, "LIN");
        }
    }
}
