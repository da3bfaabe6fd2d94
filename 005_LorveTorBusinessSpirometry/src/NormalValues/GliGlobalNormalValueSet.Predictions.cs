/*
 * Computes predicted normal values and lower and upper limits of normal for spirometry parameters
 * from a patient's gender, age, height and, for Austrian children, weight. The GLI set maps IVC,
 * EVC and VC onto FVC and FEV1/VC onto FEV1/FVC, and computes PEF with its own linear equations
 * for adults and children. For the other parameters it reads LMS coefficients and age splines from
 * a DataSet that is built on first use and then stored in Application.Current.Properties under key
 * 105, where all later calls share it. The Austrian set uses fixed regression equations with
 * limits at 1.645 standard deviations: linear for adults, with PEF and FEF on a square-root scale,
 * and a natural-log scale for most child parameters. Each set's CreateList calls GetNormal once
 * for every SpirometryParameter value and keeps only non-null results, so a null from GetNormal
 * means the parameter is unsupported or the patient is out of range.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using LorveTor.Common.Patterns;

namespace LorveTor.Business.Spirometry.NormalValues
{
    /// <summary>
    /// GLI GLOBAL
    /// </summary>
    public partial class GliGlobalNormalValueSet : NormalValueSetBase
    {
        /// <summary>
        /// Returns null when the parameter is not handled or the patient is outside the equations'
        /// ranges, and a NormalValue otherwise. Only FVC, FEV1, FEV1/FVC, IVC, EVC, VC, FEV1/VC and
        /// PEF get past the first switch; every other parameter hits its default and returns null.
        /// </summary>
        public override NormalValue GetNormal(SpirometryParameter index, IPatient patient)
        {
            string g;
            // Remembers the requested parameter when it is computed through another one. It stays
            // Fvc for parameters computed directly, and the later 'orgIndex != Fvc' checks read
            // that as nothing to restore.
            SpirometryParameter orgIndex = SpirometryParameter.Fvc;
            
            #region Internal
            // After this switch, index can only be Fvc, Fev1 or Fev1Fvc, because PEF returns
            // inside its case and all other parameters return null.
            switch (index)
            {
                case SpirometryParameter.Fvc:
                    break;
                case SpirometryParameter.Fev1:
                    break;
                case SpirometryParameter.Fev1Fvc:
                    break;
                // IVC, EVC and VC all use the FVC equation. The requested parameter is kept in
                // orgIndex so the result carries its name again before CreateNormalValue is
                // called.
                case SpirometryParameter.Ivc:
                    orgIndex = index;
                    index = SpirometryParameter.Fvc;
                    break;
                case SpirometryParameter.Evc:
                    orgIndex = index;
                    index = SpirometryParameter.Fvc;
                    break;
                case SpirometryParameter.Vc:
                    orgIndex = index;
                    index = SpirometryParameter.Fvc;
                    break;
                // FEV1/VC is computed with the FEV1/FVC coefficients, again keeping the requested
                // parameter for the result.
                case SpirometryParameter.Fev1Vc:
                    orgIndex = index;
                    index = SpirometryParameter.Fev1Fvc;
                    break;
                // PEF does not use the GLI tables. It returns from inside this case, using a
                // linear equation for ages 20 to 85 and a height-only equation for ages 5 up to
                // 20.
                case SpirometryParameter.Pef:
                    {
                        // These gender and age checks apply to both PEF branches below.
                        if (patient.Gender == Gender.Unspecified)
                            return null;

                        if (patient.Age > 85)
                            return null;

                        if (patient.Age < 5)
                            return null;

                        // Adults aged 20 and over need a height from 130 to 200. Younger patients
                        // skip to the child range checks further down.
                        if (patient.Age >= 20)
                        {
                            if (patient.Height > 200)
                                return null;

                            if (patient.Height < 130)
                                return null;

                            // The coefficients start at zero. Gender is already Male or Female at
                            // this point, so one of the two cases below always overwrites them.
                            double heightCoef = 0;
                            double ageCoef = 0;
                            double intercept = 0;
                            double limit = 0;
                            double pefSd = 0;

                            switch (patient.Gender)
                            {
                                case Gender.Male:
                                    heightCoef = 6.14;
                                    ageCoef = -0.043;
                                    intercept = 0.15;
                                    limit = 1.99;
                                    pefSd = 1.21;
                                    break;
                                case Gender.Female:
                                    heightCoef = 5.5;
                                    ageCoef = -0.03;
                                    intercept = -1.11;
                                    limit = 1.48;
                                    pefSd = 0.9;
                                    break;
                            }

                            // Height is divided by 100 before use. Example, male, height 180, age
                            // 40: 6.14 * 1.8 - 0.043 * 40 + 0.15 = 9.482, with limits 9.482 - 1.99
                            // = 7.492 and 9.482 + 1.99 = 11.472, and SD 1.21.
                            double predicted = heightCoef * patient.Height / 100.0 + ageCoef * patient.Age + intercept;
                            // The limits are symmetric, with a fixed width for each gender. Unlike
                            // the GLI path, this call passes a real SD and the "LIN" label.
                            return CreateNormalValue(index, patient, predicted, predicted - limit, predicted + limit, pefSd, "LIN");
                        }

                        // Children aged 5 up to 20 need a height from 90 to 200.
                        if (patient.Height < 90)
                            return null;

                        if (patient.Height > 200)
                            return null;

                        double childHeight = patient.Height;

                        switch (patient.Gender)
                        {
                            case Gender.Male:
                            case Gender.Female:
                                // Both genders use the same height-only equation. Example, height
                                // 140: (-425.5714 + 5.2428 * 140) / 60 = 5.140. The SD is 13 % of
                                // that, 0.668, so the limits are 5.140 minus and plus 1.645 *
                                // 0.668, which gives 4.041 and 6.240.
                                double childPredicted = (-425.5714 + 5.2428 * childHeight) / 60.0;
                                double childLower = childPredicted - childPredicted * 0.13 * 1.645;
                                double childUpper = childPredicted + childPredicted * 0.13 * 1.645;
                                double childSd = childPredicted * 0.13;
                                return CreateNormalValue(index, patient, childPredicted, childLower, childUpper, childSd, "LIN");
                            default:
                                return null;
                        }
                    }
                // Parameters not listed above have no equation in this set.
                default:
                    return null;
            }
            #endregion

            // The PEF case has already done this check on its own path. The FVC, FEV1 and FEV1/FVC
            // families need it here.
            if (patient.Gender == Gender.Unspecified)
                return null;

            // GLI Equations
            // http://gli.ers-education.org/index.htm 
             
            #region GLI Global

         
            //Gender
            g = "F";

            // g filters the GLI_Test rows by their gender column and is always "M" or "F".
            if (patient.Gender == Gender.Male)
                g = "M";

            //Age
            double Age = patient.Age ;
            // Age is rounded to two decimals. The rounded value feeds both the lookup filters and
            // the log-age terms of the equations.
            Age = Math.Round(Age, 2);

            //Model Exceptions
            //Quanjer(2010), p 9 
            #region Exceptions

            if (Age > 95)
                return null;

            //Quanjer(2010), p 7 
            if (Age < 3)
                return null;

            // Height must be from 50 to 250. It is used unscaled inside Math.Log below.
            if (patient.Height > 250)
                return null;

            if (patient.Height < 50)
                return null;
            #endregion


            // fillData builds the coefficient DataSet once and caches it under key 105 for the
            // whole application, so every later call, for any patient, reuses the same tables.
            // This check must run before the casts below, which assume the entry holds a DataSet.
            if (Application.Current.Properties[105] == null)
            {
                System.Data.DataSet GliDataSet = this.fillData();
                Application.Current.Properties[105] = GliDataSet;
                // This is logged only when the cache is filled, so the log shows how often the
                // tables are loaded.
                Singleton<LorveTor.Common.Logging.ILogger>.Instance.Log("fillData");
            }


            // mp scales the results of percentage parameters. It stays 1 for all other units.
            double m=0,s=0 ;
            double l = 0;
            double lowerLimit = 0;
            double mp = 1;
            // Each GLI_Test row for the chosen gender is a test. Column 0 holds its testID and
            // column 1 a parameter name, compared with the enum name without regard to case. The
            // loop ends at the first matching row because of the break at the end of the match.
            foreach (DataRow GliGlobalLine in ((DataSet)Application.Current.Properties[105]).Tables["GLI_Test"].Select("gender='" + g + "'"))
            {
                if (GliGlobalLine.ItemArray[1].ToString().ToUpper() == index.ToString().ToUpper())
                {
                    
                    // Coefficient rows are found by coefficient name and testID. Columns 2, 3 and
                    // 4 feed the L, M and S terms. Only the first row of each result is read, so a
                    // missing row throws IndexOutOfRangeException, and the (double) casts unbox,
                    // so these columns must hold double values.
                    DataRow[] rowsInterceptCoef = ((DataSet)Application.Current.Properties[105]).Tables["GLI_Coefficient"].Select("coefName = 'INTERCEPT' AND testID=" + GliGlobalLine.ItemArray[0]);

                    double interceptL = (double)rowsInterceptCoef[0].ItemArray[2];
                    double interceptM = (double)rowsInterceptCoef[0].ItemArray[3];
                    double interceptS = (double)rowsInterceptCoef[0].ItemArray[4];

                    // Height enters only the M equation, so only column 3 of the HEIGHT row is
                    // read.
                    double heightM = (double)((DataSet)Application.Current.Properties[105]).Tables["GLI_Coefficient"].Select("coefName = 'HEIGHT' AND testID=" + GliGlobalLine.ItemArray[0])[0].ItemArray[3];

                    // The AGE coefficients multiply ln(Age) in the spline branch, and either Age
                    // or ln(Age) in the other branch.
                    DataRow[] rowsAgeCoef = ((DataSet)Application.Current.Properties[105]).Tables["GLI_Coefficient"].Select("coefName = 'AGE' AND testID=" + GliGlobalLine.ItemArray[0]);

                    double ageL = (double)rowsAgeCoef[0].ItemArray[2];
                    double ageM = (double)rowsAgeCoef[0].ItemArray[3];
                    double ageS = (double)rowsAgeCoef[0].ItemArray[4];

                    // testIDs up to 6 use the age-spline lookup. Larger testIDs go to the else
                    // branch. The (int) cast unboxes, so the testID column must hold int values.
                    if ((int)GliGlobalLine.ItemArray[0] <= 6)
                    {
                        
                        // Finds the nearest table age at or below Age: the filter keeps ages up to
                        // Age and the descending sort puts the largest first. InvariantCulture
                        // keeps a period as the decimal separator in the filter text, whatever the
                        // machine's culture. If no such row exists, rowsLookup[0] throws.
                        DataRow[] rowsLookup = ((DataSet)Application.Current.Properties[105]).Tables["GLI_Lookup"].Select(String.Format(CultureInfo.InvariantCulture ,  "age <= {0} AND testID={1}", Age, GliGlobalLine.ItemArray[0]), "age desc");

                        // In a lookup row, column 1 is the table age and columns 2, 3 and 4 are
                        // the L, M and S spline values. The Next copies start equal to these
                        // values so an exact age match needs no second row.
                        double mSpline = (double)rowsLookup[0].ItemArray[3];
                        double mSplineNext = mSpline;
                        double lSpline = (double)rowsLookup[0].ItemArray[2];
                        double lSplineNext = lSpline;
                        double sSpline = (double)rowsLookup[0].ItemArray[4];
                        double sSplineNext = sSpline;
                        double age_ = (double)rowsLookup[0].ItemArray[1];
                        double age2_ = 0;

                        // When Age equals a table age, no second row is read. age2_ stays 0, but
                        // Age - age_ is 0, and age_ = Age ≥ 3 keeps the divisor nonzero, so each
                        // interpolated term equals the table value.
                        if (Age != age_)
                        {
                            

                            // Otherwise the nearest table age above Age becomes the upper bracket.
                            // If no larger age exists in the table, rowsLookup2[0] throws.
                            DataRow[] rowsLookup2 = ((DataSet)Application.Current.Properties[105]).Tables["GLI_Lookup"].Select(String.Format(CultureInfo.InvariantCulture ,  "age > {0} AND testID={1}", Age, GliGlobalLine.ItemArray[0]), "age asc");

                            mSplineNext = (double)rowsLookup2[0].ItemArray[3];
                            lSplineNext = (double)rowsLookup2[0].ItemArray[2];
                            sSplineNext = (double)rowsLookup2[0].ItemArray[4];
                            age2_ = (double)rowsLookup2[0].ItemArray[1];
                        }

                        // Linear interpolation between the two table ages. Example: table ages 40
                        // and 40.25 with Age 40.1 give a fraction of (40.1 - 40) / 0.25 = 0.4, so
                        // each spline value moves 40 % of the way from the lower row to the upper
                        // row.
                        double mSplineAge = mSpline + ((mSplineNext - mSpline) * (Age - age_) / (age2_ - age_));
                        double lSplineAge = lSpline + ((lSplineNext - lSpline) * (Age - age_) / (age2_ - age_));
                        double sSplineAge = sSpline + ((sSplineNext - sSpline) * (Age - age_) / (age2_ - age_));

                        #region Calculation and object creation
                        // m is the predicted median, l the L (skew) value and s the coefficient
                        // of variation.
                        m = Math.Exp(interceptM + heightM * Math.Log(patient.Height) + ageM * Math.Log(Age) + mSplineAge);
                        // L is used as a plain sum. M and S are exponentials of their log-scale
                        // sums, which keeps them positive.
                        l = interceptL + ageL * Math.Log(Age) + lSplineAge;
                        s = Math.Exp(interceptS + ageS * Math.Log(Age) + sSplineAge);
                        // The lower limit comes from the LMS model at z = -1.645: exp(ln(1 -
                        // 1.645·L·S)/L + ln M) equals M·(1 - 1.645·L·S)^(1/L). Example: M = 4.0, L
                        // = 1, S = 0.1 gives 4.0 · 0.8355 = 3.342. If 1 - 1.645·L·S is negative,
                        // Math.Log returns NaN and so does the limit.
                        lowerLimit = Math.Exp(Math.Log(1 - 1.645 * l * s) / l + Math.Log(m));

                        // Restores IVC, EVC, VC or FEV1/VC before the unit lookup, so GetInfo and
                        // the returned value both refer to the requested parameter.
                        if (orgIndex != SpirometryParameter.Fvc)
                            index = orgIndex;

                        // Parameters whose unit is Percentage are multiplied by 100 and rounded to
                        // whole numbers. All other parameters keep two decimals.
                        ParameterInfo pm = ParameterProperties.GetInfo(index);
                        if (pm.IndiceType == ParameterUnits.Percentage)
                            mp = 100;

                        // L is scaled along with M, S and the lower limit, so the L passed on is
                        // mp times the model value.
                        m = mp * m;
                        l = mp * l;
                        s = mp * s;
                        lowerLimit = mp * lowerLimit;

                        int MathRoundNumber = 2;

                        if (pm.IndiceType == ParameterUnits.Percentage)
                            MathRoundNumber = 0;

                        // The upper limit mirrors the lower one about the median, so the band is
                        // symmetric even though the LMS lower limit is not. It uses the scaled,
                        // unrounded values. Example: m = 4.50 and a lower limit of 3.60 give an
                        // upper limit of 5.40.
                        double upperLimit = m + (m - lowerLimit);
                        // The SD argument is 0; the LMS values are passed separately after
                        // scaling, with m unrounded.
                        return CreateNormalValue(index, patient,
                                                        Math.Round(m, MathRoundNumber),
                                                        Math.Round(lowerLimit, MathRoundNumber),
                                                        Math.Round(upperLimit, MathRoundNumber),
                                                        0,
                                                        l, m, s);
                        #endregion
                    }
                    else
                    {
                        // testIDs above 6 give a result only for ages up to 7 and only when the
                        // parameter name is FEV075 or FEV075FVC. Any other case falls through to
                        // the break and returns null.
                        if (Age <= 7)
                        {
                            if (index.ToString().ToUpper()=="FEV075" || index.ToString().ToUpper()=="FEV075FVC"){
                                // The FEV075 median uses Age itself in its exponent, while
                                // FEV075FVC uses ln(Age). Neither equation has a spline term.
                                if (index.ToString().ToUpper()=="FEV075")
                                    m = Math.Exp(interceptM + heightM * Math.Log(patient.Height) + ageM * Age);
                                if (index.ToString().ToUpper()=="FEV075FVC")
                                    m = Math.Exp(interceptM + heightM * Math.Log(patient.Height) + ageM * Math.Log(Age));

                                // Here L is the intercept alone and S uses Age itself. The same
                                // LMS lower limit, percentage scaling, rounding and mirrored upper
                                // limit follow as in the spline branch.
                                l = interceptL;
                                s = Math.Exp(interceptS + ageS * Age);
                                lowerLimit = Math.Exp(Math.Log(1 - 1.645 * l * s) / l + Math.Log(m));
                                
                                ParameterInfo pm = ParameterProperties.GetInfo(index);
                                if (pm.IndiceType == ParameterUnits.Percentage)
                                    mp = 100;

                                m = mp * m;
                                l = mp * l;
                                s = mp * s;
                                lowerLimit = mp * lowerLimit;

                                int MathRoundNumber = 2;

                                if (pm.IndiceType == ParameterUnits.Percentage)
                                    MathRoundNumber = 0;

                                double upperLimit = m + (m - lowerLimit);

                                if (orgIndex != SpirometryParameter.Fvc)
                                    index = orgIndex;

                                return CreateNormalValue(index, patient,
                                                                Math.Round(m, MathRoundNumber),
                                                                Math.Round(lowerLimit, MathRoundNumber),
                                                                Math.Round(upperLimit, MathRoundNumber),
                                                                0,
                                                                l, m, s);


                            }

                        }
                    }

                    // Stops after the first test row whose name matches, whether or not that row
                    // produced a value.
                    break;
                
                }
            }
            // Reached when no test row matches this gender and parameter, or when a testID above 6
            // fails its age and name condition.
            return null;
            #endregion


        }

        /// <summary>
        /// Builds the full list for one patient. Every SpirometryParameter value is passed to
        /// GetNormal and the nulls are dropped, so the list holds only parameters that are
        /// supported and in range. All these calls share the one cached DataSet.
        /// </summary>
        public override NormalValueList CreateList(IPatient patient)
        {
            NormalValueList nvList = new NormalValueList();
            // The list is tagged with the GLI Global set id and with the name GetName returns.
            nvList.SetId = NormalValueSetType.GliGlobal;
            nvList.SetName = GetName();

            nvList.AddRange((from p in Enum.GetValues(typeof(SpirometryParameter)).Cast<SpirometryParameter>()
                             select GetNormal(p, patient)).Where(normalValue => normalValue != null));

            return nvList;
        }
        

        /// <summary>
        /// Forwards its arguments unchanged to the base overload that takes the L, M and S values.
        /// </summary>
        protected override NormalValue CreateNormalValue(SpirometryParameter parameter, IPatient patient, double value, double lowerLimit, double upperLimit, double sDev, double l, double m, double s)
        {
            return base.CreateNormalValue(parameter, patient, value, lowerLimit, upperLimit, sDev,l,m,s);
        }
        /// <summary>
        /// Truncates toward zero and returns a 64-bit integer. Negative numbers use Math.Ceiling,
        /// so 2.7 gives 2 and -2.7 gives -2, where Math.Floor alone would give -3.
        /// </summary>
        static Int64 Fix(Double Number)
        {

            if (Number >= 0)
                return ((Int64)Math.Floor(Number));
            else
                return ((Int64)Math.Ceiling(Number));
        }
        


    }
   
    /// <summary>
    /// Pairs a patient with a NormalValueList and has no logic of its own.
    /// </summary>
    public class LastNormalValueList
    {
        public IPatient patient { get; set; }
        public NormalValueList normalvaluelist { get; set; }
    }





    /// <summary>
    /// Austrian [Hammer1978]
    /// 
    /// 
    /// </summary>
    public class AustrianNormalValueSet : NormalValueSetBase
    {
        /// <summary>
        /// CreateList stores this name as the list's SetName.
        /// </summary>
        public override string GetName()
        {
            return "AUSTRIAN";
        }

        /// <summary>
        /// Applies the same gender, age, height and weight limits that GetNormal checks before
        /// computing. Every check runs and can only clear the flag, so one failing check makes the
        /// result false and no later check can set it back to true.
        /// </summary>
        public override bool IsInRange(IPatient pat)
        {
            bool isInRange = true;

            if (pat.Gender == Gender.Unspecified)
                isInRange = false;

            // Ages from 5 to 90 are accepted for both adults and children.
            if (pat.Age > 90)
                isInRange = false;

            if (pat.Age < 5)
                isInRange = false;

            // The adult threshold depends on gender: 18 for males, 16 for females. An Unspecified
            // gender never meets it, so it reaches the child branch with the flag already false.
            if ((pat.Gender == Gender.Male && pat.Age >= 18)||
                (pat.Gender == Gender.Female && pat.Age >= 16))
            {
                if (pat.Gender == Gender.Male)
                {
                    if (pat.Height > 200)
                        isInRange = false;

                    if (pat.Height < 144)
                        isInRange = false;
                }


                if (pat.Gender == Gender.Female)
                {
                    if (pat.Height > 190)
                        isInRange = false;

                    if (pat.Height < 140)
                        isInRange = false;
                }
            }
            else
            {
                // Children are accepted at heights 109 to 196 for males and 110 to 182 for
                // females.
                if (pat.Gender == Gender.Male)
                {
                    if (pat.Height > 196)
                        isInRange = false;

                    if (pat.Height < 109)
                        isInRange = false;
                }


                if (pat.Gender == Gender.Female)
                {
                    if (pat.Height > 182)
                        isInRange = false;

                    if (pat.Height < 110)
                        isInRange = false;
                }


                // A zero weight is out of range because the child equations take its square root
                // and cube root. Adults are not checked for weight, since their equations ignore
                // it.
                if (pat.Weight == 0)
                    isInRange = false;
            }



            return isInRange;
        }

        /// <summary>
        /// The checks mirror IsInRange but return null at the first failure. Adults get linear
        /// equations, with PEF and FEF on a square-root scale. Children get natural-log equations,
        /// except for FEV1/FVC.
        /// </summary>
        public override NormalValue GetNormal(SpirometryParameter index, IPatient patient)
        {
            if (patient.Gender == Gender.Unspecified)
                return null;

            if (patient.Age > 90)
                return null;

            if (patient.Age < 5)
                return null;

            // Adult heights are 144 to 200 for males and 140 to 190 for females.
            if ((patient.Gender == Gender.Male && patient.Age >= 18) || (patient.Gender == Gender.Female && patient.Age >= 16))
            {
                if (patient.Gender == Gender.Male)
                {
                    if (patient.Height > 200)
                        return null;

                    if (patient.Height < 144)
                        return null;
                }


                if (patient.Gender == Gender.Female)
                {
                    if (patient.Height > 190)
                        return null;

                    if (patient.Height < 140)
                        return null;
                }

                // sd is passed as the SD of the NormalValue. Its scale, linear, square-root or
                // log, matches the format label of each case.
                double sd = 0;


                switch (patient.Gender)
                {
                    case Gender.Male:
                        switch (index)
                        {
                            // All vital-capacity variants share one equation, so IVC, EVC and VC
                            // get the same value as FVC.
                            case SpirometryParameter.Fvc:
                            case SpirometryParameter.Vc:
                            case SpirometryParameter.Ivc:
                            case SpirometryParameter.Evc:
                                // Height is divided by 100 before use. Example, male, height 180,
                                // age 40: -11.606 + 8.172·1.8 - 0.0339·40·1.8 + 1.2869·ln 40 =
                                // 5.410, with limits 5.410 minus and plus 1.645·0.628, which gives
                                // 4.377 and 6.443.
                                double predeMean = (-11.606 + 8.172 * (patient.Height / 100.0) - 0.0339 * patient.Age * (patient.Height / 100f) + 1.2869 * Math.Log(patient.Age));

                                double lowerLimit = predeMean - (1.645 * 0.628);
                                double upperLimit = predeMean + (1.645 * 0.628);

                                sd = 0.628;
                                return CreateNormalValue(index,
                                                                patient,
                                                                predeMean,
                                                                lowerLimit,
                                                                upperLimit,
                                                                sd,
                                                                "LIN");

                            // FEV1 has the same form as FVC, with its own coefficients and an SD
                            // of 0.533.
                            case SpirometryParameter.Fev1:
                                predeMean = (-8.125 + 6.212 * (patient.Height / 100.0) - 0.03 * patient.Age * (patient.Height / 100f) + 0.977 * Math.Log(patient.Age));

                                lowerLimit = predeMean - (1.645 * 0.533);
                                upperLimit = predeMean + (1.645 * 0.533);

                                sd = 0.533;
                                return CreateNormalValue(index,
                                                                patient,
                                                                predeMean,
                                                                lowerLimit,
                                                                upperLimit,
                                                                sd,
                                                                "LIN");


                            // FEV1/FVC and FEV1/VC share one equation, based on height squared and
                            // ln(Age), with limits symmetric about the prediction.
                            case SpirometryParameter.Fev1Fvc:
                            case SpirometryParameter.Fev1Vc:


                                predeMean = (101.99 - 1.191 * Math.Pow((patient.Height / 100.0), 2.0) - 3.962 * Math.Log(patient.Age));


                                lowerLimit = predeMean - (1.645 * 5.45);
                                upperLimit = predeMean + (1.645 * 5.45);

                                double meanSD = 5.45;
                                return CreateNormalValue(index,
                                                                patient,
                                                                predeMean,
                                                                lowerLimit,
                                                                upperLimit,
                                                                meanSD,
                                                                "LIN");

                          
                            case SpirometryParameter.Pef:
                                // The equation predicts the square root of PEF. The limits are
                                // taken on that scale and then squared, so they must be computed
                                // before predeMean itself is squared. Example, height 180, age 40:
                                // 3.3956, squared 11.53, with limits 2.9531² = 8.72 and 3.8381² =
                                // 14.73, which are not symmetric about 11.53.
                                predeMean = 1.798 + 2.311 * Math.Log(patient.Height / 100.0) + 0.0159 * patient.Age - 0.000248 * patient.Age * patient.Age;

                                lowerLimit = Math.Pow(predeMean - 1.645 * 0.269, 2);
                                upperLimit = Math.Pow(predeMean + 1.645 * 0.269, 2);
                                predeMean = Math.Pow(predeMean, 2);
                                sd = 0.269;

                                return CreateNormalValue(index,
                               patient,
                               predeMean,
                               lowerLimit,
                               upperLimit, sd,
                               "SQRT");


                            // FEF25 uses the same square-root scheme as PEF, with its own
                            // coefficients.
                            case SpirometryParameter.Fef25:
                                predeMean = 1.581 + 1.854 * Math.Log(patient.Height / 100.0) + 0.0213 * patient.Age - 0.000283 * patient.Age * patient.Age;


                                lowerLimit = Math.Pow(predeMean - 1.645 * 0.30, 2);
                                upperLimit = Math.Pow(predeMean + 1.645 * 0.30, 2);
                                predeMean = Math.Pow(predeMean, 2);
                                sd = 0.3;

                                return CreateNormalValue(index,
                                patient,
                                predeMean,
                                lowerLimit,
                                upperLimit, sd,
                                "SQRT");

                            // FEF50 uses the square-root scheme with its own coefficients and an
                            // SD of 0.314.
                            case SpirometryParameter.Fef50:

                                predeMean = 1.490 + 1.29 * Math.Log(patient.Height / 100.0) + 0.0125 * patient.Age - 0.0002180 * patient.Age * patient.Age;

                                lowerLimit = Math.Pow(predeMean - 1.645 * 0.314, 2);
                                upperLimit = Math.Pow(predeMean + 1.645 * 0.314, 2);
                                predeMean = Math.Pow(predeMean, 2);
                                sd = 0.314;


                                return CreateNormalValue(index,
                                patient,
                                predeMean,
                                lowerLimit,
                                upperLimit, sd,
                                "SQRT");


                            // FEF75 uses the square-root scheme too. Its Age term is negative
                            // here, unlike the other FEF equations for males.
                            case SpirometryParameter.Fef75:

                                predeMean = 1.314 + 0.898 * Math.Log(patient.Height / 100.0) - 0.0083 * patient.Age - 0.000026 * patient.Age * patient.Age;


                                lowerLimit = Math.Pow(predeMean - 1.645 * 0.231, 2);
                                upperLimit = Math.Pow(predeMean + 1.645 * 0.231, 2);
                                sd = 0.231;

                                predeMean = Math.Pow(predeMean, 2);

                                return CreateNormalValue(index,
                                patient,
                                predeMean,
                                lowerLimit,
                                upperLimit, sd,
                                "SQRT");

                            // These parameters have no Austrian equation and return null, like any
                            // other value caught by default.
                            case SpirometryParameter.Fef2575:
                            case SpirometryParameter.R50:
                            case SpirometryParameter.Pif:
                            case SpirometryParameter.Mvv:
                            default:
                                return null;
                        }

                    case Gender.Female:
                        switch (index)
                        {
                            case SpirometryParameter.Fvc:
                            case SpirometryParameter.Vc:
                            case SpirometryParameter.Ivc:
                            case SpirometryParameter.Evc:
                                // The female adult equations have the same forms as the male ones,
                                // with their own coefficients and SDs.
                                double predeMean = (-10.815 + 6.640 * (patient.Height / 100.0) - 0.0408 * patient.Age * (patient.Height / 100f) + 1.7293 * Math.Log(patient.Age));

                                double lowerLimit = predeMean - (1.645 * 0.450);
                                double upperLimit = predeMean + (1.645 * 0.450);
                                sd = 0.450;

                                return CreateNormalValue(index,
                                                                patient,
                                                                predeMean,
                                                                lowerLimit,
                                                                upperLimit,
                                                                sd,
                                                                "LIN");

                            case SpirometryParameter.Fev1:
                                predeMean = (-6.995 + 5.174 * (patient.Height / 100.0) - 0.0314 * patient.Age * (patient.Height / 100f) + 1.0251 * Math.Log(patient.Age));

                                lowerLimit = predeMean - 1.645 * 0.384;
                                upperLimit = predeMean + 1.645 * 0.384;
                                sd = 0.384;

                                return CreateNormalValue(index,
                                                                patient,
                                                                predeMean,
                                                                lowerLimit,
                                                                upperLimit,
                                                                sd,
                                                                "LIN");


                            case SpirometryParameter.Fev1Fvc:
                            case SpirometryParameter.Fev1Vc:
                                // Female FEV1/FVC also uses height squared and ln(Age), with an SD
                                // of 5.318.
                                predeMean = (118.993 - 3.032 * Math.Pow(patient.Height / 100.0, 2) - 6.9053 * Math.Log(patient.Age));


                                lowerLimit = predeMean - (1.645 * 5.318);
                                upperLimit = predeMean + (1.645 * 5.318);
                                double meanSD = 5.318;

                                return CreateNormalValue(index,
                                                                patient,
                                                                predeMean,
                                                                lowerLimit,
                                                                upperLimit,
                                                                meanSD,
                                                                "LIN");

                            
                            // Female PEF uses the square-root scheme, so the limits are squared
                            // before the prediction is.
                            case SpirometryParameter.Pef:
                                predeMean = 1.832 + 1.838 * Math.Log(patient.Height / 100.0) + 0.0078 * patient.Age - 0.000172 * patient.Age * patient.Age;


                                lowerLimit = Math.Pow(predeMean - 1.645 * 0.236, 2);
                                upperLimit = Math.Pow(predeMean + 1.645 * 0.236, 2);
                                sd = 0.236;

                                predeMean = Math.Pow(predeMean, 2);


                                return CreateNormalValue(index,
                                patient,
                                predeMean,
                                lowerLimit,
                                upperLimit, sd,
                                "SQRT");


                            case SpirometryParameter.Fef25:
                                predeMean = 1.779 + 1.421 * Math.Log(patient.Height / 100.0) + 0.0096 * patient.Age - 0.000179 * patient.Age * patient.Age;


                                lowerLimit = Math.Pow(predeMean - 1.645 * 0.247, 2);
                                upperLimit = Math.Pow(predeMean + 1.645 * 0.247, 2);
                                sd = 0.247;

                                predeMean = Math.Pow(predeMean, 2);


                                return CreateNormalValue(index,
                                patient,
                                predeMean,
                                lowerLimit,
                                upperLimit, sd,
                                "SQRT");

                            case SpirometryParameter.Fef50:
                                predeMean = 1.561 + 1.177 * Math.Log(patient.Height / 100.0) + 0.0045 * patient.Age - 0.000140 * patient.Age * patient.Age;

                                lowerLimit = Math.Pow(predeMean - 1.645 * 0.268, 2);
                                upperLimit = Math.Pow(predeMean + 1.645 * 0.268, 2);
                                sd = 0.268;

                                predeMean = Math.Pow(predeMean, 2);

                                return CreateNormalValue(index,
                                patient,
                                predeMean,
                                lowerLimit,
                                upperLimit, sd,
                                "SQRT");


                            case SpirometryParameter.Fef75:
                                predeMean = 1.372 + 0.938 * Math.Log(patient.Height / 100.0) - 0.0152 * patient.Age + 0.000036 * patient.Age * patient.Age;

                                lowerLimit = Math.Pow(predeMean - 1.645 * 0.212, 2);
                                upperLimit = Math.Pow(predeMean + 1.645 * 0.212, 2);
                                sd = 0.212;

                                predeMean = Math.Pow(predeMean, 2);

                                return CreateNormalValue(index,
                                patient,
                                predeMean,
                                lowerLimit,
                                upperLimit, sd,
                                "SQRT");

                            case SpirometryParameter.Fef2575:
                            case SpirometryParameter.R50:
                            case SpirometryParameter.Pif:
                            case SpirometryParameter.Mvv:
                            default:
                                return null;
                        }


                }
                return null;
            }
            else
            {

                // Children are accepted at heights 109 to 196 for males and 110 to 182 for
                // females.
                if (patient.Gender == Gender.Male)
                {
                    if (patient.Height > 196)
                        return null;

                    if (patient.Height < 109)
                        return null;
                }


                if (patient.Gender == Gender.Female)
                {
                    if (patient.Height > 182)
                        return null;

                    if (patient.Height < 110)
                        return null;
                }


                // A zero weight is rejected before the cube root and square root below use it.
                if (patient.Weight == 0)
                    return null;


                // hr is height divided by 100, then by the cube root of weight. It is computed for
                // both genders but only the female equations use it. Example: height 140, weight
                // 32: 1.40 / 3.175 = 0.441.
                double hr = (patient.Height / 100.0) / (CubicRoot(patient.Weight));
                double sd;



                switch (patient.Gender)
                {
                    case Gender.Male:
                        switch (index)
                        {
                            case SpirometryParameter.Fvc:
                            case SpirometryParameter.Vc:
                            case SpirometryParameter.Ivc:
                            case SpirometryParameter.Evc:
                                // The child equations predict the natural log of the value. The
                                // limits are exp(pred minus and plus 1.645·SD), taken before
                                // predeMean is exponentiated, and the SD passed stays on the log
                                // scale. Example, boy, height 140, age 10, weight 32: -1.142 +
                                // 1.259·1.40 + 0.00407·10·√32 = 0.8508, so FVC is 2.342 with
                                // limits 1.951 and 2.811.
                                double predeMean = (-1.142 + 1.259 * (patient.Height / 100d) + 0.00407 * patient.Age * (Math.Sqrt(patient.Weight)));
                                double lowerLimit = Math.Exp(predeMean - (1.645 * 0.111));
                                double upperLimit = Math.Exp(predeMean + 1.645 * 0.111);

                                predeMean = Math.Exp(predeMean);
                                sd = 0.111;


                                return CreateNormalValue(index,
                                                                patient,
                                                                predeMean,
                                                                lowerLimit,
                                                                upperLimit,
                                                                sd,
                                                                "LN");



                            // FEV1 for boys has the same form as FVC, with an
                            // age-by-square-root-of-weight term and an SD of 0.112.
                            case SpirometryParameter.Fev1:
                                predeMean = (-1.178 + 1.221 * (patient.Height / 100.0) + 0.003841 * patient.Age * (Math.Sqrt(patient.Weight)));
                                lowerLimit = Math.Exp(predeMean - 1.645 * 0.112);
                                upperLimit = Math.Exp(predeMean + 1.645 * 0.112);

                                predeMean = Math.Exp(predeMean);
                                sd = 0.112;

                                return CreateNormalValue(index,
                                                                patient,
                                                                predeMean,
                                                                lowerLimit,
                                                                upperLimit,
                                                                sd,
                                                                "LN");



                            // Boys use the same FEV1/FVC equation and SD as adult males, on a
                            // linear scale with the "LIN" label.
                            case SpirometryParameter.Fev1Fvc:
                            case SpirometryParameter.Fev1Vc:
                                predeMean = 101.99 - 1.191 * Math.Pow((patient.Height / 100.0), 2.0) - 3.962 * Math.Log(patient.Age);

                                lowerLimit = predeMean - (1.645 * 5.45);
                                upperLimit = predeMean + (1.645 * 5.45);

                                sd = 5.45;
                                return CreateNormalValue(index,
                                                                patient,
                                                                predeMean,
                                                                lowerLimit,
                                                                upperLimit,
                                                                sd,
                                                                "LIN");


                            case SpirometryParameter.Pef:
                                // The boys' PEF and FEF equations are linear in Age and Weight
                                // inside the log, rather than using the square root of weight.
                                predeMean = -0.214 + 0.921 * (patient.Height / 100.0) + 0.0467 * patient.Age + 0.002 * patient.Weight;

                                lowerLimit = Math.Exp(predeMean - 1.645 * 0.15);
                                upperLimit = Math.Exp(predeMean + 1.645 * 0.15);

                                predeMean = Math.Exp(predeMean);
                                sd = 0.15;
                                return CreateNormalValue(index,
                                patient,
                                predeMean,
                                lowerLimit,
                                upperLimit, sd,
                                "LN");


                            case SpirometryParameter.Fef25:


                                predeMean = -0.077 + 0.77 * (patient.Height / 100.0) + 0.0373 * patient.Age + 0.0025 * patient.Weight;

                                lowerLimit = Math.Exp(predeMean - 1.645 * 0.177);
                                upperLimit = Math.Exp(predeMean + 1.645 * 0.177);

                                predeMean = Math.Exp(predeMean);
                                sd = 0.177;

                                return CreateNormalValue(index,
                                patient,
                                predeMean,
                                lowerLimit,
                                upperLimit, sd,
                                "LN");


                            case SpirometryParameter.Fef50:
                                predeMean = -0.522 + 0.843 * (patient.Height / 100.0) + 0.030 * patient.Age + 0.0035 * patient.Weight;


                                lowerLimit = Math.Exp(predeMean - 1.645 * 0.221);
                                upperLimit = Math.Exp(predeMean + 1.645 * 0.221);

                                predeMean = Math.Exp(predeMean);
                                sd = 0.221;

                                return CreateNormalValue(index,
                                patient,
                                predeMean,
                                lowerLimit,
                                upperLimit, sd,
                                "LN");

                            case SpirometryParameter.Fef75:
                                predeMean = -1.576 + 1.166 * (patient.Height / 100.0) + 0.0219 * patient.Age + 0.0021 * patient.Weight;

                                lowerLimit = Math.Exp(predeMean - 1.645 * 0.291);
                                upperLimit = Math.Exp(predeMean + 1.645 * 0.291);

                                predeMean = Math.Exp(predeMean);
                                sd = 0.291;

                                return CreateNormalValue(index,
                                patient,
                                predeMean,
                                lowerLimit,
                                upperLimit, sd,
                                "LN");

                            case SpirometryParameter.Fef2575:
                            case SpirometryParameter.R50:
                            case SpirometryParameter.Pif:
                            case SpirometryParameter.Mvv:
                            default:
                                return null;
                        }

                    case Gender.Female:
                        switch (index)
                        {
                            case SpirometryParameter.Fvc:
                            case SpirometryParameter.Vc:
                            case SpirometryParameter.Ivc:
                            case SpirometryParameter.Evc:
                                // Girls' FVC uses the square roots of height and age together with
                                // the height-to-weight term hr.
                                double predeMean = (-3.842 + 4.1632 * Math.Sqrt(patient.Height / 100.0) + 0.1341 * Math.Sqrt(patient.Age) - 1.614 * hr);

                                double lowerLimit = Math.Exp(predeMean - (1.645 * 0.112));
                                double upperLimit = Math.Exp(predeMean + (1.645 * 0.112));

                                predeMean = Math.Exp(predeMean);
                                sd = 0.112;

                                return CreateNormalValue(index,
                                                                patient,
                                                                predeMean,
                                                                lowerLimit,
                                                                upperLimit,
                                                                sd,
                                                                "LN");

                            // Girls' FEV1 has the same form as their FVC, with its own
                            // coefficients and an SD of 0.108.
                            case SpirometryParameter.Fev1:
                                predeMean = (-3.877 + 3.9809 * Math.Sqrt(patient.Height / 100.0) + 0.1485 * Math.Sqrt(patient.Age) - 1.322 * hr);


                                lowerLimit = Math.Exp(predeMean - 1.645 * 0.108);
                                upperLimit = Math.Exp(predeMean + 1.645 * 0.108);

                                predeMean = Math.Exp(predeMean);
                                sd = 0.108;

                                return CreateNormalValue(index,
                                                                patient,
                                                                predeMean,
                                                                lowerLimit,
                                                                upperLimit,
                                                                sd,
                                                                "LN");


                            case SpirometryParameter.Fev1Fvc:
                            case SpirometryParameter.Fev1Vc:
                                // Girls' FEV1/FVC is a constant that does not depend on height,
                                // age or weight. Its limits are 92.33 minus and plus 1.645·4.85,
                                // about 84.35 and 100.31.
                                predeMean = 92.33000183105469;
                                lowerLimit = predeMean - (1.645 * 4.85);
                                upperLimit = predeMean + (1.645 * 4.85);
                                sd = 4.85;

                                return CreateNormalValue(index,
                                                                patient,
                                                                predeMean,
                                                                lowerLimit,
                                                                upperLimit,
                                                                sd,
                                                                "LIN");


                        

                            case SpirometryParameter.Pef:
                                // Girls' PEF and FEF equations use ln(height), ln(age) and hr on
                                // the log scale, and are exponentiated after the limits are taken.
                                predeMean = 0.411 + 1.793 * Math.Log(patient.Height / 100.0) + 0.4251 * Math.Log(patient.Age) - 0.910 * hr;

                                lowerLimit = Math.Exp(predeMean - 1.645 * 0.146);
                                upperLimit = Math.Exp(predeMean + 1.645 * 0.146);

                                predeMean = Math.Exp(predeMean);
                                sd = 0.146;
                                return CreateNormalValue(index,
                                patient,
                                predeMean,
                                lowerLimit,
                                upperLimit, sd,
                                "LN");


                            case SpirometryParameter.Fef25:
                                predeMean = 0.455 + 1.616 * Math.Log(patient.Height / 100.0) + 0.3738 * Math.Log(patient.Age) - 0.861 * hr;

                                lowerLimit = Math.Exp(predeMean - 1.645 * 0.164);
                                upperLimit = Math.Exp(predeMean + 1.645 * 0.164);

                                predeMean = Math.Exp(predeMean);
                                sd = 0.164;

                                return CreateNormalValue(index,
                                patient,
                                predeMean,
                                lowerLimit,
                                upperLimit, sd,
                                "LN");

                            case SpirometryParameter.Fef50:
                                predeMean = 0.256 + 1.643 * Math.Log(patient.Height / 100.0) + 0.3481 * Math.Log(patient.Age) - 1.089 * hr;

                                lowerLimit = Math.Exp(predeMean - 1.645 * 0.206);
                                upperLimit = Math.Exp(predeMean + 1.645 * 0.206);

                                predeMean = Math.Exp(predeMean);
                                sd = 0.206;

                                return CreateNormalValue(index,
                                patient,
                                predeMean,
                                lowerLimit,
                                upperLimit, sd,
                                "LN");


                            case SpirometryParameter.Fef75:
                                predeMean = -0.772 + 2.002 * Math.Log(patient.Height / 100.0) + 0.3063 * Math.Log(patient.Age) - 0.409 * hr;

                                lowerLimit = Math.Exp(predeMean - 1.645 * 0.284);
                                upperLimit = Math.Exp(predeMean + 1.645 * 0.284);

                                predeMean = Math.Exp(predeMean);
                                sd = 0.284;

                                return CreateNormalValue(index,
                                patient,
                                predeMean,
                                lowerLimit,
                                upperLimit, sd,
                                "LN");

                            case SpirometryParameter.Fef2575:
                            case SpirometryParameter.R50:
                            case SpirometryParameter.Pif:
                            case SpirometryParameter.Mvv:
                            default:
                                return null;
                        }
                    
                }

            }
            return null;
        }

        /// <summary>
        /// Builds the list the same way as the GLI set: one GetNormal call per SpirometryParameter
        /// value, with nulls dropped. The list is tagged with the Austrian set id and name.
        /// </summary>
        public override NormalValueList CreateList(IPatient patient)
        {
            NormalValueList nvList = new NormalValueList();
            nvList.SetId = NormalValueSetType.Austrian;
            nvList.SetName = GetName();

            nvList.AddRange((from p in Enum.GetValues(typeof(SpirometryParameter)).Cast<SpirometryParameter>()
                             select GetNormal(p, patient)).Where(normalValue => normalValue != null));

            return nvList;
        }

        /// <summary>
        /// Forwards its arguments unchanged to the base overload that takes an SD and a scale
        /// label.
        /// </summary>
        protected override NormalValue CreateNormalValue(SpirometryParameter parameter, IPatient patient, double value, double lowerLimit, double upperLimit, double sDev, string format)
        {
            return base.CreateNormalValue(parameter, patient, value, lowerLimit, upperLimit, sDev, format);
        }
        
        /// <summary>
        /// Takes the cube root with Math.Pow(x, 1/3). Both operands are cast to double so the
        /// exponent is not an integer division, which would give 0 and a result of 1. A negative x
        /// gives NaN. Example: 27 gives 3, up to floating-point rounding.
        /// </summary>
        private double CubicRoot(double x)
        {
            return Math.Pow(x, (double)1 / (double)3);
        }

        
    }

}
