/*
 * Turns a spirometry examination into the PftReport request body. ToPftReport first copies patient
 * data into the service's codes. It then picks the best-test rule from the stage-0 forced tests
 * and calls ForcedBestTestCalculator.GetIndBestValues for stage 0 and stage 1. The readings of
 * those two tests become the PRE_ and POST_ values through ToPrePostValue, which maps 0 to null.
 * It reads DateTime.Now for both the date and the age, so the result depends on when it is called.
 */
using System;
using LorveTor.Business;
using LorveTor.Business.Spirometry.Best;
using CaldeMex.PFT.Inputs;
using LorveTor.Business.Spirometry;

namespace CaldeMex.PFT
{
    public static class PFTExtensions
    {
        public static PftReport ToPftReport(this SpirometryExamination examination)
        {
            PftReport report = new PftReport();

            report.PID = examination.Id.ToString();
            // The report date and age use the time of this call, not any date stored on the
            // examination.
            report.Date = DateTime.Now.ToString("dd/MM/yy");
            report.Age = examination.Patient.getAgeAsDouble(DateTime.Now);

            // Many origin values collapse to five labels; any value not listed here falls to
            // "Other" through the default branch.
            switch (examination.Patient.EthnicOrigin)
            {
                case EthnicOrigin.Caucasian:
                case EthnicOrigin.GLI_Caucasian:
                case EthnicOrigin.Austrian_Caucasian:
                case EthnicOrigin.Zapletal_Caucasian:
                    report.Race = "Caucasian";
                    break;
                case EthnicOrigin.GLI_North_East_Asian:
                case EthnicOrigin.Asian:
                case EthnicOrigin.Zapletal_Asian:
                    report.Race = "NE Asian";
                    break;
                case EthnicOrigin.GLI_South_East_Asian:
                    report.Race = "SE Asian";
                    break;
                case EthnicOrigin.GLI_African_American:
                case EthnicOrigin.AfroCaribbean:
                case EthnicOrigin.Zapletal_AfroCaribbean:
                    report.Race = "African-American";
                    break;
                case EthnicOrigin.Unknown:
                case EthnicOrigin.NonCaucasian:
                case EthnicOrigin.Polynesian:
                case EthnicOrigin.GLI_Other_Mixed:
                case EthnicOrigin.Zapletal_NonCaucasian:
                case EthnicOrigin.Zapletal_Hispanic:
                case EthnicOrigin.Zapletal_Polynesian:
                case EthnicOrigin.Hispanic:
                case EthnicOrigin.Zapletal_Other:
                case EthnicOrigin.GLIGlobal_Unknown:
                case EthnicOrigin.Other:
                    report.Race = "Other";
                    break;
                default:
                    report.Race = "Other";
                    break;
            }

            report.Height = examination.Patient.Height;
            report.Weight = examination.Patient.Weight;

            // The codes are N for non-smokers and for unspecified or missing status, F for
            // ex-smokers, and Y for light or heavy smokers. Pack-years are copied only for F and
            // Y, so everyone else sends 0.
            switch (examination.Patient.Smoker)
            {
                case Smoker.NonSmoker:
                    report.Smoker = "N";
                    break;
                case Smoker.ExSmoker:
                    report.Smoker = "F";
                    report.PackYears = examination.Patient.PackYears;
                    break;
                case Smoker.LightSmoker:
                case Smoker.HeavySmoker:
                    report.Smoker = "Y";
                    report.PackYears = examination.Patient.PackYears;
                    break;
                case Smoker.Unspecified:
                case Smoker.NotProvided:
                default:
                    report.Smoker = "N";
                    break;
            }

            // Only Male and Female are accepted. Any other value throws before the spirometry
            // values are read, so no report is built and PostReport sends nothing.
            switch (examination.Patient.Gender)
            {
                case Gender.Male:
                    report.Gender = "M";
                    break;
                case Gender.Female:
                    report.Gender = "F";
                    break;
                case Gender.Unspecified:
                default:
                    throw new Exception("Must specify gender for PFT report.");    
            }

            // Fev1AndFvc is used when no stage-0 forced test carries a best mark.
            LorveTor.Business.Spirometry.Best.ForcedBestCriteria bc = LorveTor.Business.Spirometry.Best.ForcedBestCriteria.Fev1AndFvc;
            //Look through tests to see what best criteria is being used.
            foreach (ITest test in examination.Tests)
            {
                // The first stage-0 forced test marked best in any way decides the rule. The
                // direct cast throws InvalidCastException if that test is not a
                // SpirometryForcedTest, and the enum cast carries the numeric value of
                // BestCriteria into ForcedBestCriteria.
                if (test.Type == TestType.ForcedSpirometry && test.Stage == 0 && test.IsBest != BestCriteria.None)
                {
                    LorveTor.Business.Spirometry.SpirometryForcedTest sbft = (LorveTor.Business.Spirometry.SpirometryForcedTest)test;
                    bc = (LorveTor.Business.Spirometry.Best.ForcedBestCriteria)sbft.IsBest;
                    break;
                }
            }
            ForcedBestTestCalculator bestCalc = new ForcedBestTestCalculator(examination, bc);
            // Stage 0 gives the PRE_ values and stage 1 the POST_ values. The as-cast yields null
            // when the call returns nothing or another test type, and then that whole group stays
            // null.
            LorveTor.Business.Spirometry.SpirometryForcedTest pre = bestCalc.GetIndBestValues(0, TestType.ForcedSpirometry) as LorveTor.Business.Spirometry.SpirometryForcedTest;
            LorveTor.Business.Spirometry.SpirometryForcedTest post = bestCalc.GetIndBestValues(1, TestType.ForcedSpirometry) as LorveTor.Business.Spirometry.SpirometryForcedTest;
            if (pre != null)
            {
                // Each reading passes through ToPrePostValue, so a zero value is sent as null.
                report.PRE_FVC = pre.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Fvc).ToPrePostValue();
                report.PRE_FEV1 = pre.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Fev1).ToPrePostValue();
                report.PRE_FEV1_FVC = pre.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Fev1Fvc).ToPrePostValue();
                report.PRE_PEF = pre.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Pef).ToPrePostValue();
                report.PRE_FEF25 = pre.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Fef25).ToPrePostValue();
                report.PRE_FEF50 = pre.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Fef50).ToPrePostValue();
                report.PRE_FEF75 = pre.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Fef75).ToPrePostValue();
                report.PRE_FEF2575 = pre.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Fef2575).ToPrePostValue();
                report.PRE_FIF50 = pre.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Fif50).ToPrePostValue();
            }
            

            if (post != null)
            {
                report.POST_FVC = post.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Fvc).ToPrePostValue();
                report.POST_FEV1 = post.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Fev1).ToPrePostValue();
                report.POST_FEV1_FVC = post.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Fev1Fvc).ToPrePostValue();
                report.POST_PEF = post.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Pef).ToPrePostValue();
                report.POST_FEF25 = post.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Fef25).ToPrePostValue();
                report.POST_FEF50 = post.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Fef50).ToPrePostValue();
                report.POST_FEF75 = post.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Fef75).ToPrePostValue();
                report.POST_FEF2575 = post.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Fef2575).ToPrePostValue();
                report.POST_FIF50 = post.GetMeasurement(LorveTor.Business.Spirometry.SpirometryParameter.Fif50).ToPrePostValue();
            }

            report.caldemex_spiro = "1";
            report.practice_environment = "primary_care";

            return report;
        }

        /// <summary>
        /// Treats a value of exactly 0 as not measured: 0 returns null and 3.44 returns 3.44, so a
        /// true zero cannot be told apart from a missing reading.
        /// </summary>
        public static double? ToPrePostValue(this IMeasurement measurement)
        {
            if (measurement.Value == 0)
                return null;
            return measurement.Value;
        }
    }
}
