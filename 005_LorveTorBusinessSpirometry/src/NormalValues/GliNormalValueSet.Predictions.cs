/*
 * Computes GLI predicted values and limits for one patient and one spirometry parameter. PEF uses
 * fixed linear equations written in the code. FEV1, FVC, their ratio, the flow parameters and the
 * VC variants use LMS coefficients read from a DataSet that is built once and cached in
 * application properties. GetNormal checks gender, age, height and ethnic origin, finds the test
 * row for the gender and parameter, and interpolates age-spline values between lookup rows. It
 * then returns the predicted value with lower and upper limits. CreateList calls GetNormal once
 * per enum value and keeps the non-null results.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Globalization;
using System.Windows;
using LorveTor.Common.Patterns;
using LorveTor.Common.Logging;
using LorveTor.Common;

namespace LorveTor.Business.Spirometry.NormalValues
{
    // Global Lung Initiative
    public partial class GliNormalValueSet : NormalValueSetBase
    {
        /// <summary>
        /// Returns null for any parameter, patient or range it does not cover. IVC, EVC, VC and
        /// FEV1/VC are computed with the FVC or FEV1/FVC equations and then returned under the
        /// label that was asked for.
        /// </summary>
        public override NormalValue GetNormal(SpirometryParameter index, IPatient patient)
        {
            // Holds the requested parameter when a VC variant is remapped below. It stays Fvc
            // otherwise, and the relabelling steps near the end test for that.
            SpirometryParameter vcParam = SpirometryParameter.Fvc;
            string genderCode;
            double thisage, afram, neasia, seasia, othmix;
            
            double normal, llimit, ulimit, sdev;
            double x, sl, l, m, s;
            double k, k2, k3, k4, predictedPef;
            int n;
            DataSet gliData;

            // The empty branch lets these seven parameters go straight to the table-driven
            // calculation unchanged.
            if ((index == SpirometryParameter.Fev1) || (index == SpirometryParameter.Fvc) || (index == SpirometryParameter.Fev1Fvc) ||
                (index == SpirometryParameter.Fef2575) || (index == SpirometryParameter.Fef75) || (index == SpirometryParameter.Fev075) || (index == SpirometryParameter.Fev075Fvc))
            { }
            else
            {
                // IVC, EVC and VC share the FVC coefficients, and FEV1/VC uses FEV1/FVC. Index is
                // replaced so that the GLI_Test name match below finds the FVC rows.
                if ((index == SpirometryParameter.Ivc) || (index == SpirometryParameter.Evc) || (index == SpirometryParameter.Vc))
                { vcParam = index; index = SpirometryParameter.Fvc; }
                else if (index == SpirometryParameter.Fev1Vc)
                { vcParam = index; index = SpirometryParameter.Fev1Fvc; }
                else
                {
                    // PEF is fully handled here with closed formulas and never reaches the tables.
                    // Any other parameter not matched above falls through to the null return after
                    // this block.
                    if (index == SpirometryParameter.Pef)
                    {
                        // PEF needs a known gender and an age from 5 to 85 inclusive.
                        if (patient.Gender == Gender.Unspecified) return null;
                        if (patient.Age > 85) return null;
                        if (patient.Age < 5) return null;
                        // From age 20, heights of 130 to 200 are accepted and the prediction is
                        // linear in height/100 and age.
                        if (patient.Age >= 20)
                        {
                            if (patient.Height > 200) return null;
                            if (patient.Height < 130) return null;
                            //PEF >= 20 years
                            k = 0; k2 = 0; k3 = 0; k4 = 0; sl = 0; predictedPef = 0;
                            // Only Male and Female assign coefficients; Unspecified has already
                            // returned null above.
                            switch (patient.Gender)
                            {
                                case Gender.Male:
                                    k = 6.14; k2 = -0.043; k3 = 0.15; k4 = 1.99; sl = 1.21;
                                    break;
                                case Gender.Female:
                                    k = 5.50; k2 = -0.030; k3 = -1.11; k4 = 1.48; sl = 0.90;
                                    break;
                            }
                            // Female aged 40 and 165 tall: 5.50*1.65 - 0.030*40 - 1.11 = 6.765,
                            // giving limits 5.285 and 8.245 (±1.48) and an SD of 0.90.
                            predictedPef = k * patient.Height / 100 + k2 * patient.Age + k3;
                            return CreateNormalValue(index, patient, predictedPef, predictedPef - k4, predictedPef + k4, sl, "LIN");
                        }
                        //PEF < 20
                        if (patient.Height < 90) return null;
                        if (patient.Height > 200) return null;
                        x = patient.Height;
                        switch (patient.Gender)
                        { 
                            case Gender.Male:
                                // Height 150: (-425.5714 + 786.42)/60 = 6.014, giving an SD of
                                // 0.782 (13 %), a lower limit of 4.728 and an upper limit of
                                // 7.300.
                                normal = (-425.5714 + 5.2428 * x) / 60;
                                llimit = normal - normal * 0.13 * 1.645;
                                ulimit = normal + normal * 0.13 * 1.645;
                                sdev = normal * 0.13;
                                return CreateNormalValue(index, patient, normal, llimit, ulimit, sdev, "LIN");
                            case Gender.Female:
                                normal = (-425.5714 + 5.2428 * x) / 60;
                                llimit = normal - normal * 0.13 * 1.645;
                                ulimit = normal + normal * 0.13 * 1.645;
                                sdev = normal * 0.13;
                                return CreateNormalValue(index, patient, normal, llimit, ulimit, sdev, "LIN");                           
                        }
                    }
                    return null; ;
                }
            } 
            //fusion FVC, IVC, EVC, VC
            if (patient.Gender == Gender.Unspecified) return null;
            genderCode = "F";
            if (patient.Gender == Gender.Male) genderCode = "M";

            thisage = patient.Age;
            // Age is rounded to two decimals so that the lookup queries and the interpolation
            // below use the same value. Ages from 3 to 95 inclusive pass.
            thisage = Math.Round(thisage, 2);
            if (thisage > 95) return null;
            if (thisage < 3) return null;

            // Heights outside 50 to 250 are rejected for all table-driven parameters.
            if (patient.Height > 250) return null;                               //globale lengte grenzen
            if (patient.Height < 50) return null;
            // FEV0.75 and FEV0.75/FVC are accepted only for GLI_Caucasian patients aged 3 to 7.
            // That matches the child-only branch further down, which has no ethnic terms.
            if (index == SpirometryParameter.Fev075)
            {
                if (patient.EthnicOrigin != EthnicOrigin.GLI_Caucasian) return null;
                if (thisage > 7 || thisage < 3) return null;
            }
            if (index == SpirometryParameter.Fev075Fvc)
            {
                if (patient.EthnicOrigin != EthnicOrigin.GLI_Caucasian) return null;
                if (thisage > 7 || thisage < 3) return null;
            }
            // FEF25-75 and FEF75 narrow the upper age limit to 90.
            if (index == SpirometryParameter.Fef2575)
            {
                if (thisage > 90) return null;
                if (thisage < 3) return null;
            }
            if (index == SpirometryParameter.Fef75)
            {
                if (thisage > 90) return null;
                if (thisage < 3) return null;
            }
            // Acts as a one-hot ethnic indicator: at most one flag is 1, which switches in that
            // group's M and S coefficients. Caucasian leaves all four at 0, and any other origin
            // returns null.
            afram = 0; neasia = 0; seasia = 0; othmix = 0;

            switch (patient.EthnicOrigin)
            { 
                case EthnicOrigin.GLI_Caucasian:
                    afram = 0; neasia = 0; seasia = 0; othmix = 0;
                    break;
                case EthnicOrigin.GLI_African_American:
                    afram = 1; neasia = 0; seasia = 0; othmix = 0;
                    break;
                case EthnicOrigin.GLI_North_East_Asian:
                    afram = 0; neasia = 1; seasia = 0; othmix = 0;
                    break;
                case EthnicOrigin.GLI_South_East_Asian:
                    afram = 0; neasia = 0; seasia = 1; othmix = 0;
                    break;
                case EthnicOrigin.GLI_Other_Mixed:
                    afram = 0; neasia = 0; seasia = 0; othmix = 1;
                    break;
                default: return null;
            }

            // fillData builds the coefficient DataSet on the first call only. The result is stored
            // under key 104 in Application.Current.Properties, so every instance and later call in
            // the same running application reuses it.
            if ((DataSet)Application.Current.Properties[104] == null)
            {
                DataSet tableDataSet = fillData();
                Application.Current.Properties[104] = tableDataSet;
                Singleton<ILogger>.Instance.Log("fillData");
            }
            gliData = (DataSet)Application.Current.Properties[104];

            // k is the output multiplier; it stays 1 unless the parameter is a percentage.
            m = 0;
            l = 0;
            s = 0;
            llimit = 0;
            k = 1;

            // Column 1 of a GLI_Test row holds the parameter name, compared case-insensitively
            // with the enum name, and column 0 holds the testID used in every other query. The
            // method returns inside the first matching row, so later rows are never tried.
            foreach (DataRow testRow in gliData.Tables["GLI_Test"].Select("gender='" + genderCode + "'"))
            {
                //testID, value
                if (testRow.ItemArray[1].ToString().ToUpper() == index.ToString().ToUpper())
                {
                    // GLI_Coefficient columns 2, 3 and 4 hold the L, M and S coefficients.
                    // Indexing [0] throws IndexOutOfRangeException if a coefficient row is
                    // missing, and the casts require double columns.
                    DataRow[] coefRows = gliData.Tables["GLI_Coefficient"].Select("coefName = 'INTERCEPT' AND testID=" + testRow.ItemArray[0]);
                    double interceptL = (double)coefRows[0].ItemArray[2];
                    double interceptM = (double)coefRows[0].ItemArray[3];
                    double interceptS = (double)coefRows[0].ItemArray[4];

                    // The HEIGHT row contributes only its M column, applied to the log of height.
                    double heightM = (double)gliData.Tables["GLI_Coefficient"].Select("coefName = 'HEIGHT' AND testID=" + testRow.ItemArray[0])[0].ItemArray[3];

                    coefRows = gliData.Tables["GLI_Coefficient"].Select("coefName = 'AGE' AND testID=" + testRow.ItemArray[0]);
                    double ageL = (double)coefRows[0].ItemArray[2];
                    double ageM = (double)coefRows[0].ItemArray[3];
                    double ageS = (double)coefRows[0].ItemArray[4];

                    coefRows = gliData.Tables["GLI_Coefficient"].Select("coefName = 'AFRAM' AND testID=" + testRow.ItemArray[0]);
                    // Ethnic rows contribute only their M and S columns; the L column is read but
                    // not used in any formula.
                    _ = (double)coefRows[0].ItemArray[2];
                    double aframM = (double)coefRows[0].ItemArray[3];
                    double aframS = (double)coefRows[0].ItemArray[4];

                    coefRows = gliData.Tables["GLI_Coefficient"].Select("coefName = 'NEASIA' AND testID=" + testRow.ItemArray[0]);
                    _ = (double)coefRows[0].ItemArray[2];
                    double neasiaM = (double)coefRows[0].ItemArray[3];
                    double neasiaS = (double)coefRows[0].ItemArray[4];

                    coefRows = gliData.Tables["GLI_Coefficient"].Select("coefName = 'SEASIA' AND testID=" + testRow.ItemArray[0]);
                    _ = (double)coefRows[0].ItemArray[2];
                    double seasiaM = (double)coefRows[0].ItemArray[3];
                    double seasiaS = (double)coefRows[0].ItemArray[4];

                    coefRows = gliData.Tables["GLI_Coefficient"].Select("coefName = 'OTHMIX' AND testID=" + testRow.ItemArray[0]);
                    _ = (double)coefRows[0].ItemArray[2];
                    double othmixM = (double)coefRows[0].ItemArray[3];
                    double othmixS = (double)coefRows[0].ItemArray[4];

                    // testIDs up to 10 and from 15 to 18 are computed from the age-spline lookup
                    // table; other tests reach only the child FEV0.75 branch.
                    int testId = (int)testRow.ItemArray[0];
                    if (testId <= 10 || (testId >= 15 && testId <= 18))
                    {
                        // Sorting descending makes row [0] the nearest lookup age at or below the
                        // patient's. Columns 1 to 4 are age, L spline, M spline and S spline. If
                        // no row lies at or below the age, the [0] index throws.
                        DataRow[] lookupRows = gliData.Tables["GLI_Lookup"].Select(String.Format(CultureInfo.InvariantCulture, "age <= {0} AND testID={1}", thisage, testRow.ItemArray[0]), "age desc");
                        double mSpline = (double)lookupRows[0].ItemArray[3];
                        double mSplineNext = mSpline;
                        double lSpline = (double)lookupRows[0].ItemArray[2];
                        double lSplineNext = lSpline;
                        double sSpline = (double)lookupRows[0].ItemArray[4];
                        double sSplineNext = sSpline;
                        double age = (double)lookupRows[0].ItemArray[1];
                        double ageNext = 0;

                        //interpolate if nessessary
                        if (thisage != age)
                        {
                            lookupRows = gliData.Tables["GLI_Lookup"].Select(String.Format(CultureInfo.InvariantCulture, "age > {0} AND testID={1}", thisage, testRow.ItemArray[0]), "age asc");
                            mSplineNext = (double)lookupRows[0].ItemArray[3];
                            lSplineNext = (double)lookupRows[0].ItemArray[2];
                            sSplineNext = (double)lookupRows[0].ItemArray[4];
                            ageNext = (double)lookupRows[0].ItemArray[1];
                        }

                        //now interpolate
                        double mSplineAge = mSpline + (mSplineNext - mSpline) * (thisage - age) / (ageNext - age);
                        double lSplineAge = lSpline + (lSplineNext - lSpline) * (thisage - age) / (ageNext - age);
                        double sSplineAge = sSpline + (sSplineNext - sSpline) * (thisage - age) / (ageNext - age);

                        // M and S are exponentials of sums over log height, log age, the ethnic
                        // flags and the interpolated spline. L is the same kind of sum without the
                        // exponential or the height and ethnic terms.
                        m = Math.Exp(interceptM + heightM * Math.Log(patient.Height) + ageM * Math.Log(thisage) + afram * aframM + neasia * neasiaM + seasia * seasiaM + othmix * othmixM + mSplineAge);
                        l = interceptL + ageL * Math.Log(thisage) + lSplineAge;
                        s = Math.Exp(interceptS + ageS * Math.Log(thisage) + afram * aframS + neasia * neasiaS + seasia * seasiaS + othmix * othmixS + sSplineAge);
                        // Written with logs, this is M*(1 - 1.645*L*S)^(1/L). With M = 4, L = 1
                        // and S = 0.1 it gives 4*0.8355 = 3.342.
                        llimit = Math.Exp(Math.Log(1 - 1.645 * l * s) / l + Math.Log(m));

                        // The relabel happens before GetInfo, so the percentage check uses the
                        // requested parameter, for example FEV1/VC rather than FEV1/FVC.
                        if (vcParam != SpirometryParameter.Fvc) index = vcParam;
                        ParameterInfo parInfo = ParameterProperties.GetInfo(index);
                        // Percentage parameters are scaled by 100 and rounded to whole numbers;
                        // all others keep two decimals. A ratio of 0.7834 becomes 78.34 and is
                        // reported as 78.
                        if (parInfo.IndiceType == ParameterUnits.Percentage)
                            k = 100;

                        m = k * m;
                        l = k * l;
                        s = k * s;
                        llimit = k * llimit;

                        n = 2;
                        if (parInfo.IndiceType == ParameterUnits.Percentage)
                            n = 0;

                        // The upper limit mirrors the lower one around M (2M - lower): M = 4 and a
                        // lower limit of 3.342 give 4.658. The SD is passed as 0, and L, M and S
                        // are passed scaled but unrounded.
                        ulimit = m - llimit + m;
                        return CreateNormalValue(index, patient, Math.Round(m, n), Math.Round(llimit, n), Math.Round(ulimit, n), 0, l, m, s);
                    }

                    // Tests without splines are computed only for FEV0.75 and FEV0.75/FVC in
                    // children up to 7. Here L is the bare intercept and S is exponential in
                    // linear age. FEV0.75 uses linear age for M, while the ratio uses log age.
                    if (thisage <= 7)
                    {
                        if (index == SpirometryParameter.Fev075 || index == SpirometryParameter.Fev075Fvc)
                        {
                            if (index == SpirometryParameter.Fev075)
                                m = Math.Exp(interceptM + heightM * Math.Log(patient.Height) + ageM * thisage);
                            if (index == SpirometryParameter.Fev075Fvc)
                                m = Math.Exp(interceptM + heightM * Math.Log(patient.Height) + ageM * Math.Log(thisage));
                            l = interceptL;
                            s = Math.Exp(interceptS + ageS * thisage);
                            llimit = Math.Exp(Math.Log(1 - 1.645 * l * s) / l + Math.Log(m));

                            ParameterInfo parInfo = ParameterProperties.GetInfo(index);
                            if (parInfo.IndiceType == ParameterUnits.Percentage)
                                k = 100;

                            m = k * m;
                            l = k * l;
                            s = k * s;
                            llimit = k * llimit;

                            n = 2;
                            if (parInfo.IndiceType == ParameterUnits.Percentage)
                                n = 0;

                            ulimit = m - llimit + m;
                            // vcParam is always Fvc for these two parameters because they are
                            // never remapped, so the label is unchanged.
                            if (vcParam != SpirometryParameter.Fvc) index = vcParam;
                            return CreateNormalValue(index, patient, Math.Round(m, n), Math.Round(llimit, n), Math.Round(ulimit, n), 0, l, m, s);
                        }
                    }
                    // A matching test row that fits neither branch ends the search with null,
                    // without looking at other rows.
                    return null;
                }
            }
            // Reached when no GLI_Test row for the gender carries the parameter's name.
            return null;
        }

        /// <summary>
        /// Calls GetNormal for every SpirometryParameter value, including those it rejects, and
        /// keeps list order equal to enum order. The first call in the application may trigger
        /// fillData.
        /// </summary>
        public override NormalValueList CreateList(IPatient patient)
        {
            var result = new NormalValueList { SetId = NormalValueSetType.Gli, SetName = GetName() };

            result.AddRange(
                from param in Enum.GetValues(typeof(SpirometryParameter)).Cast<SpirometryParameter>()
                select GetNormal(param, patient) into normalValue
                where normalValue != null
                select normalValue);
            return result;
        }

        /// <summary>
        /// Passes straight to the base overload, so the NormalValue constructor sets FORM to "GLI".
        /// </summary>
        protected override NormalValue CreateNormalValue(SpirometryParameter parameter, IPatient patient, double value, double lowerLimit, double upperLimit, double sDev, double l, double m, double s)
        {
            return base.CreateNormalValue(parameter, patient, value, lowerLimit, upperLimit, sDev, l, m, s);
        }

        /// <summary>
        /// Truncates toward zero: 2.7 gives 2 and -2.7 gives -2, because negatives use Ceiling
        /// instead of Floor.
        /// </summary>
        private static Int64 Fix(Double Number)
        {

            if (Number >= 0)
            {
                return (Int64)Math.Floor(Number);
            }
            else
            {
                return (Int64)Math.Ceiling(Number);
            }
        }

    }
}
