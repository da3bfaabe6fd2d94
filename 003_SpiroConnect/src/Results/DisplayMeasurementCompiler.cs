/*
 * Turns one spirometry test and the best tests it is compared with into a list of display rows,
 * each made of formatted strings with numbers. The forced Compile copies each measurement of the
 * test through CreateLocalMeasurement and builds a row for it with CreateDisplayMeasurement. It
 * then adds VC, the FEVx/VC ratio rows from CreateDerivedDisplayMeasurement, lung age, FIVC−FVC
 * and FVC−VC. The relaxed Compile builds its rows inline. Every row goes through AddMeasurement,
 * which drops debug, disabled and, in expiratory-only mode, inspiratory parameters. Both overloads
 * return the rows sorted by DisplayIndex, and they only read the settings fixed by the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Display;
using LorveTor.Business.Spirometry.LungAge;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Common;

using SpiroConnect.Common.Settings;

namespace SpiroConnect.Results
{
    /// <summary>
    /// Every field is set once by the constructor and only read afterwards, so the output of a call
    /// depends only on its arguments and this configuration.
    /// </summary>
    public class DisplayMeasurementCompiler : IDisplayMeasurementCompiler
    {
        /// <summary>
        /// A null map enables every parameter. Otherwise a parameter is shown only when its key is
        /// present and mapped to true, so a missing key counts as disabled.
        /// </summary>
        private readonly IDictionary<SpirometryParameter, bool> enabledParameters;
        /// <summary>
        /// When false, CreateLocalMeasurement sets an FEV0.75, FEV1, FEV3 or FEV6 that matches this
        /// test's FVC to 0, and that value then shows as "-".
        /// </summary>
        private readonly bool alwaysDisplayFevx;
        /// <summary>
        /// Supplies the row names, looked up as "Param" plus the enum name, and the unit strings
        /// that are compared with the formatter's unit text to choose the change formats.
        /// </summary>
        private readonly IResourceProvider rp;
        /// <summary>
        /// Gives the unit text and the number text for each parameter. Its unit string decides
        /// which of the litre, L/s or L/min branches run.
        /// </summary>
        private readonly IParameterFormatter formatter;
        /// <summary>
        /// Used only for the lung-age row. Any exception it throws is swallowed and the age stays
        /// 0.
        /// </summary>
        private readonly LungAgeCalculator lungAgeCalculator;
        /// <summary>
        /// Returns the predicted value and lower limit for a parameter and patient. A null result
        /// leaves every prediction column at "-".
        /// </summary>
        private readonly INormalValueSet normalValueSet;
        /// <summary>
        /// Read only by ConcatUnits and ConcatUnitsNoSpace, so it affects every formatted column
        /// that passes through them.
        /// </summary>
        private readonly bool valuesWithUnits;
        /// <summary>
        /// Only ExpiratoryOnlyMode is read, in AddMeasurement.
        /// </summary>
        private readonly SpirometrySettings _settings;

        /// <summary>
        /// Stores its arguments without checks. enabledParameters may be null, but rp, formatter,
        /// normalValueSet and settings are dereferenced while compiling.
        /// </summary>
        public DisplayMeasurementCompiler(IDictionary<SpirometryParameter, bool> enabledParameters, bool alwaysDisplayFevx, IResourceProvider rp, IParameterFormatter formatter, LungAgeCalculator lungAgeCalculator, INormalValueSet normalValueSet, SpirometrySettings settings, bool valuesWithUnits = false)
        {
            this.enabledParameters = enabledParameters;
            this.alwaysDisplayFevx = alwaysDisplayFevx;
            this.rp = rp;
            this.formatter = formatter;
            this.lungAgeCalculator = lungAgeCalculator;
            this.normalValueSet = normalValueSet;
            this.valuesWithUnits = valuesWithUnits;
            _settings = settings;
        }

        /// <summary>
        /// Builds the rows for a forced test. Only test and bestCurrentStageForcedTest are
        /// required. Each of the other best tests may be null, and its comparison columns then stay
        /// at their defaults.
        /// </summary>
        public IList<DisplayMeasurement> Compile(SpirometryForcedTest test, SpirometryForcedTest bestBaseStageForcedTest, SpirometryForcedTest bestCurrentStageForcedTest, SpirometryForcedTest previousBestCurrentStageForcedTest, SpirometryRelaxedTest bestBaseStageRelaxedTest, SpirometryRelaxedTest bestCurrentStageRelaxedTest, IPatient patient, IFormatProvider formatProvider = null)
        {
            var displayMeasurements = new List<DisplayMeasurement>();

            // Later steps read FVC from bestCurrentStageForcedTest without a null check, so this
            // early exit must stay ahead of them.
            if (test == null || bestCurrentStageForcedTest == null)
            {
                return displayMeasurements;
            }

            // Items that are not ISpirometryMeasurement are skipped without a row.
            foreach (var measurement in test.Measurements)
            {
                var spiroMeasurement = measurement as ISpirometryMeasurement;

                if (spiroMeasurement != null)
                {
                    // The copy may be zeroed, but the best-test measurements below are looked up
                    // raw. An FEV1 equal to FVC can therefore show "-" as its value while its best
                    // columns still show the number.
                    var localMeasurement = CreateLocalMeasurement(spiroMeasurement, test);
                    // For each best test, the measurement with the same parameter is looked up. A
                    // missing test or parameter gives null for that comparison.
                    var displayMeasurement = CreateDisplayMeasurement(localMeasurement.Parameter, localMeasurement, normalValueSet.GetNormal(localMeasurement.Parameter, patient), test.Stage,
                        test, bestCurrentStageForcedTest,
                        bestBaseStageForcedTest == null ? null : bestBaseStageForcedTest.GetMeasurement(localMeasurement.Parameter),
                        bestCurrentStageForcedTest == null ? null : bestCurrentStageForcedTest.GetMeasurement(localMeasurement.Parameter),
                        previousBestCurrentStageForcedTest == null ? null : previousBestCurrentStageForcedTest.GetMeasurement(localMeasurement.Parameter), formatProvider);

                    AddMeasurement(displayMeasurements, displayMeasurement);
                }
            }

            // Every VC-based row, including the FEVx/VC ratios, needs this stage's best relaxed
            // test. Without it none of them are built.
            if (bestCurrentStageRelaxedTest != null)
            {
                // VC comes from the best relaxed test of this stage, not from the forced test
                // being compiled.
                var vc = bestCurrentStageRelaxedTest.GetMeasurement(SpirometryParameter.Vc);

                if (vc != null)
                {
                    // VC is not one of the FEVx parameters, so the local copy keeps its value
                    // unchanged.
                    var localVC = CreateLocalMeasurement(vc as SpirometryMeasurement, test);
                    // The relaxed VC itself is passed as this stage's best, and the base relaxed
                    // VC as the base best. The previous-best lookup uses the forced test.
                    var vcDisplayMeasurement = CreateDisplayMeasurement(SpirometryParameter.Vc, localVC, normalValueSet.GetNormal(SpirometryParameter.Vc, patient), test.Stage, test,
                        bestCurrentStageForcedTest,
                        bestBaseStageRelaxedTest == null ? null : bestBaseStageRelaxedTest.GetMeasurement(SpirometryParameter.Vc),
                        vc, previousBestCurrentStageForcedTest == null ? null : previousBestCurrentStageForcedTest.GetMeasurement(SpirometryParameter.Vc), formatProvider);

                    AddMeasurement(displayMeasurements, vcDisplayMeasurement);

                    // Each ratio row is the forced value divided by this stage's best relaxed VC,
                    // times 100. For example FEV6 3.60 and VC 4.00 give 90.
                    var fev6 = test.GetMeasurement(SpirometryParameter.Fev6) as SpirometryMeasurement;

                    if (fev6 != null)
                    {
                        // FEV6 is localized first, so an FEV6 equal to FVC becomes 0. The ratio is
                        // then 0, and its row shows "-".
                        var localFev6 = CreateLocalMeasurement(fev6, test);
                        var fev6DerivedDisplayMeasurement = CreateDerivedDisplayMeasurement(SpirometryParameter.Fev6Vc, test.Stage, test, normalValueSet.GetNormal(SpirometryParameter.Fev6Vc, patient),
                            localFev6, SpirometryParameter.Fev6,
                            bestBaseStageForcedTest, bestCurrentStageForcedTest,
                            SpirometryParameter.Vc, bestBaseStageRelaxedTest, bestCurrentStageRelaxedTest, formatProvider);
                        AddMeasurement(displayMeasurements, fev6DerivedDisplayMeasurement);
                    }

                    var fev1 = test.GetMeasurement(SpirometryParameter.Fev1) as SpirometryMeasurement;

                    if (fev1 != null)
                    {
                        // Same pattern for FEV1. For example FEV1 3.00 over VC 4.00 gives 75.
                        var localFev1 = CreateLocalMeasurement(fev1, test);
                        var fev1DerivedDisplayMeasurement = CreateDerivedDisplayMeasurement(SpirometryParameter.Fev1Vc, test.Stage, test, normalValueSet.GetNormal(SpirometryParameter.Fev1Vc, patient),
                            localFev1, SpirometryParameter.Fev1,
                            bestBaseStageForcedTest, bestCurrentStageForcedTest,
                            SpirometryParameter.Vc, bestBaseStageRelaxedTest, bestCurrentStageRelaxedTest, formatProvider);
                        AddMeasurement(displayMeasurements, fev1DerivedDisplayMeasurement);
                    }

                    var fev3 = test.GetMeasurement(SpirometryParameter.Fev3) as SpirometryMeasurement;

                    if (fev3 != null)
                    {
                        // Same pattern for FEV3, which is also zeroed when it equals FVC.
                        var localFev3 = CreateLocalMeasurement(fev3, test);
                        var fev3DerivedDisplayMeasurement = CreateDerivedDisplayMeasurement(SpirometryParameter.Fev3Vc, test.Stage, test, normalValueSet.GetNormal(SpirometryParameter.Fev3Vc, patient),
                            localFev3, SpirometryParameter.Fev3,
                            bestBaseStageForcedTest, bestCurrentStageForcedTest,
                            SpirometryParameter.Vc, bestBaseStageRelaxedTest, bestCurrentStageRelaxedTest, formatProvider);
                        AddMeasurement(displayMeasurements, fev3DerivedDisplayMeasurement);
                    }

                    var fef2575 = test.GetMeasurement(SpirometryParameter.Fef2575) as SpirometryMeasurement;

                    if (fef2575 != null)
                    {
                        // FEF25-75 is passed without localizing, because CreateLocalMeasurement
                        // would only copy it.
                        var derivedDisplayMeasurement = CreateDerivedDisplayMeasurement(SpirometryParameter.Fef2575Vc, test.Stage, test, normalValueSet.GetNormal(SpirometryParameter.Fef2575Vc, patient),
                            fef2575, SpirometryParameter.Fef2575,
                            bestBaseStageForcedTest, bestCurrentStageForcedTest,
                            SpirometryParameter.Vc, bestBaseStageRelaxedTest, bestCurrentStageRelaxedTest, formatProvider);
                        AddMeasurement(displayMeasurements, derivedDisplayMeasurement);
                    }
                }
            }

            // The enabled check is done here as well as in AddMeasurement. With the map disabling
            // lung age, the calculator is never called.
            if (enabledParameters == null || (enabledParameters.ContainsKey(SpirometryParameter.LungAge) && enabledParameters[SpirometryParameter.LungAge]))
            {
                // The age stays 0 when the calculator throws. A 0 value is not positive, so the
                // row then shows "-".
                short age = 0;

                try
                {
                    age = lungAgeCalculator.Calculate(patient, test);
                }
                catch
                {
                }

                // No prediction, test or best values are passed. Only the name, value and
                // DisplayIndex are filled, and Acceptability is 4 because there is no test.
                var displayMeasurement = CreateDisplayMeasurement(SpirometryParameter.LungAge, new SpirometryMeasurement(SpirometryParameter.LungAge, age), null, test.Stage, null, null, null, null, null, formatProvider);

                AddMeasurement(displayMeasurements, displayMeasurement);
            }

            if (enabledParameters == null || (enabledParameters.ContainsKey(SpirometryParameter.FivcMinusFvc) && enabledParameters[SpirometryParameter.FivcMinusFvc]))
            {
                // FVC and FIVC are read straight from this test. Both must be positive further
                // down for a row to appear.
                var fvc = test.GetMeasurement(SpirometryParameter.Fvc).Value;
                var fivc = test.GetMeasurement(SpirometryParameter.Fivc).Value;

                // 999.9 stays in place when there is no current-stage best. The comparisons below
                // use it to choose which best values to pass.
                var vexBase = 999.9;

                if (bestCurrentStageForcedTest != null)
                {
                    var fvcBase = bestCurrentStageForcedTest.GetMeasurement(SpirometryParameter.Fvc).Value;
                    // vexBase holds FIVC−FVC of this stage's best. For example FIVC 4.30 and FVC
                    // 4.10 give 0.20. It is later passed as the current-stage best.
                    vexBase = bestCurrentStageForcedTest.GetMeasurement(SpirometryParameter.Fivc).Value - fvcBase;
                }

                var vexBaseCurrent = 999.9;

                if (bestBaseStageForcedTest != null)
                {
                    var fvcBaseCurrent = bestBaseStageForcedTest.GetMeasurement(SpirometryParameter.Fvc).Value;
                    // vexBaseCurrent holds the same difference for the base-stage best. It is
                    // later passed as the base-stage best.
                    vexBaseCurrent = bestBaseStageForcedTest.GetMeasurement(SpirometryParameter.Fivc).Value - fvcBaseCurrent;
                }

                // The difference itself may be negative. FivcMinusFvc is exempt from the
                // positive-value checks in CreateDisplayMeasurement, so it is still shown.
                if (fvc > 0 && fivc > 0)
                {
                    // The first branch passes both the base and current differences. The second
                    // passes only the current one. The last passes neither.
                    if (vexBaseCurrent != 999.9)
                    {
                        var displayMeasurement = CreateDisplayMeasurement(SpirometryParameter.FivcMinusFvc, new SpirometryMeasurement(SpirometryParameter.FivcMinusFvc, (fivc - fvc)), null, test.Stage, null, null, new SpirometryMeasurement(SpirometryParameter.FivcMinusFvc, vexBaseCurrent), new SpirometryMeasurement(SpirometryParameter.FivcMinusFvc, vexBase), null, formatProvider);

                        AddMeasurement(displayMeasurements, displayMeasurement);
                    }
                    else
                    {
                        if (vexBase != 999.9)
                        {
                            var displayMeasurement = CreateDisplayMeasurement(SpirometryParameter.FivcMinusFvc, new SpirometryMeasurement(SpirometryParameter.FivcMinusFvc, (fivc - fvc)), null, test.Stage, null, null, null, new SpirometryMeasurement(SpirometryParameter.FivcMinusFvc, vexBase), null, formatProvider);

                            AddMeasurement(displayMeasurements, displayMeasurement);
                        }
                        else
                        {
                            // With neither best difference available, only the raw FIVC−FVC of
                            // this test is shown.
                            var displayMeasurement = CreateDisplayMeasurement(SpirometryParameter.FivcMinusFvc, new SpirometryMeasurement(SpirometryParameter.FivcMinusFvc, (fivc - fvc)), null, test.Stage, null, null, null, null, null, formatProvider);

                            AddMeasurement(displayMeasurements, displayMeasurement);
                        }
                    }
                }
            }

            // The relaxed extrapolated volume is the absolute gap between forced FVC and relaxed
            // VC. Example: FVC 4.10 and VC 3.90 give 0.20. The base reference uses the base
            // relaxed VC when one exists, otherwise this stage's VC, and the base forced FVC when
            // one exists, otherwise this stage's FVC.
            if (bestCurrentStageRelaxedTest != null)
            {
                // This stage's relaxed VC is read without a null check on the measurement. The
                // forced FVC values come next.
                var exhaledVolumeCurrent = bestCurrentStageRelaxedTest.GetMeasurement(SpirometryParameter.Vc).Value;

                var fvc = test.GetMeasurement(SpirometryParameter.Fvc).Value;

                var fvcBase = bestCurrentStageForcedTest.GetMeasurement(SpirometryParameter.Fvc).Value;
                var fvcBaseCurrent = bestBaseStageForcedTest == null ? fvcBase : bestBaseStageForcedTest.GetMeasurement(SpirometryParameter.Fvc).Value;

                // The two branches differ only in which VC forms the base reference: the
                // base-stage relaxed VC here, or this stage's VC in the else branch.
                if (bestBaseStageRelaxedTest != null)
                {
                    var exhaledVolumeBase = bestBaseStageRelaxedTest.GetMeasurement(SpirometryParameter.Vc).Value;
                    // Example: base FVC 4.00 and base VC 3.80 give a base reference of 0.20. A
                    // best FVC of 4.05 against a VC of 3.90 gives 0.15.
                    if (fvc > 0 && exhaledVolumeCurrent > 0)
                    {
                        var displayMeasurement = CreateDisplayMeasurement(SpirometryParameter.FvcMinusVc, new SpirometryMeasurement(SpirometryParameter.FvcMinusVc, Math.Abs(fvc - exhaledVolumeCurrent)), null, test.Stage, null, null, new SpirometryMeasurement(SpirometryParameter.FvcMinusVc, Math.Abs(fvcBaseCurrent - exhaledVolumeBase)), new SpirometryMeasurement(SpirometryParameter.FvcMinusVc, Math.Abs(fvcBase - exhaledVolumeCurrent)), null, formatProvider);

                        AddMeasurement(displayMeasurements, displayMeasurement);
                    }
                }
                else
                {
                    // Without a base relaxed test, the base reference pairs fvcBaseCurrent with
                    // this stage's VC.
                    if (fvc > 0 && exhaledVolumeCurrent > 0)
                    {
                        var displayMeasurement = CreateDisplayMeasurement(SpirometryParameter.FvcMinusVc, new SpirometryMeasurement(SpirometryParameter.FvcMinusVc, Math.Abs(fvc - exhaledVolumeCurrent)), null, test.Stage, null, null, new SpirometryMeasurement(SpirometryParameter.FvcMinusVc, Math.Abs(fvcBaseCurrent - exhaledVolumeCurrent)), new SpirometryMeasurement(SpirometryParameter.FvcMinusVc, Math.Abs(fvcBase - exhaledVolumeCurrent)), null, formatProvider);

                        AddMeasurement(displayMeasurements, displayMeasurement);
                    }
                }
            }

            // LINQ OrderBy is a stable sort. Rows with the same DisplayIndex keep the order they
            // were added in: measurements, VC, ratios, lung age, FIVC−FVC, FVC−VC.
            return displayMeasurements
                .OrderBy(o => o.DisplayIndex)
                .ToList();
        }

        /// <summary>
        /// Returns a new measurement with the same parameter and value. When alwaysDisplayFevx is
        /// false, an FEV0.75, FEV1, FEV3 or FEV6 that equals this test's FVC is set to 0. A zero
        /// value is later shown as "-". With no FVC in the test, the value is kept.
        /// </summary>
        private ISpirometryMeasurement CreateLocalMeasurement(ISpirometryMeasurement measurement, SpirometryForcedTest test)
        {
            var spiroMeasurement = new SpirometryMeasurement(measurement.Parameter, measurement.Value);

            if (!this.alwaysDisplayFevx)
            {
                switch (measurement.Parameter)
                {
                    case SpirometryParameter.Fev1:
                    case SpirometryParameter.Fev6:
                    case SpirometryParameter.Fev3:
                    case SpirometryParameter.Fev075:
                        // Only this test's own FVC is used for the match. A missing FVC leaves the
                        // copied value untouched.
                        var fvc = test.GetMeasurement(SpirometryParameter.Fvc);

                        if (fvc != null)
                        {
                            var value = measurement.Value;
                            // Example: FEV6 4.10000 against FVC 4.10003 differ by 0.00003, which
                            // is under the tolerance, so the value becomes 0.
                            spiroMeasurement.Value = GetFevxValue(value, fvc.Value);
                        }
                        break;
                }
            }

            return spiroMeasurement;
        }

        /// <summary>
        /// Uses an absolute tolerance of 0.0001 rather than exact equality. For example 4.10
        /// against 4.20 returns 4.10 unchanged.
        /// </summary>
        private static double GetFevxValue(double value, double fvcValue)
        {
            if (Math.Abs(value - fvcValue) < 0.0001)
            {
                return 0;
            }

            return value;
        }

        /// <summary>
        /// Drops a row without notice if it is a debug parameter, is disabled, or is inspiratory in
        /// expiratory-only mode. Duplicates are not checked, so the same parameter added twice
        /// gives two rows.
        /// </summary>
        private void AddMeasurement(List<DisplayMeasurement> displayMeasurements, DisplayMeasurement displayMeasurement)
        {
            // The parameter info supplies the debug flag and direction checked here, and the
            // DisplayIndex used for sorting.
            var parameterInfo = ParameterProperties.GetInfo(displayMeasurement.Parameter);

            if (!parameterInfo.IsDebugParameter)
            {
                if (enabledParameters == null || (enabledParameters.ContainsKey(displayMeasurement.Parameter) && enabledParameters[displayMeasurement.Parameter]))
                {
                    // This check runs only after a parameter has passed the enabled check, so
                    // expiratory-only mode can hide a parameter that the map enables.
                    if (_settings.ExpiratoryOnlyMode && parameterInfo.Direction == ParameterDirection.Inspiratory)
                    {
                        return;
                    }

                    displayMeasurements.Add(displayMeasurement);
                }
            }
        }

        /// <summary>
        /// Builds a ratio row from three percentages: this test, the base-stage best and the
        /// current-stage best. Each is the forced value over the matching relaxed value, times 100.
        /// No previous-best ratio is formed.
        /// </summary>
        private DisplayMeasurement CreateDerivedDisplayMeasurement(SpirometryParameter derivedParameter, ushort testStage, ITest test, NormalValue normalValue, IMeasurement forcedMeasurement, SpirometryParameter forcedParameter, SpirometryForcedTest forcedBestBaseStageTest, SpirometryForcedTest forcedBestCurrentStageTest, SpirometryParameter relaxedParameter, SpirometryRelaxedTest relaxedBestBaseStageTest, SpirometryRelaxedTest relaxedBestCurrentStagTest, IFormatProvider formatProvider)
        {
            var relaxedBestBaseStageMeasurement = relaxedBestBaseStageTest == null ? null : relaxedBestBaseStageTest.GetMeasurement(relaxedParameter);
            var relaxedBestCurrentStageMeasurement = relaxedBestCurrentStagTest == null ? null : relaxedBestCurrentStagTest.GetMeasurement(relaxedParameter);
            var forcedBestBaseStageMeasurement = forcedBestBaseStageTest == null ? null : forcedBestBaseStageTest.GetMeasurement(forcedParameter);
            var forcedBestCurrentStageMeasurement = forcedBestCurrentStageTest == null ? null : forcedBestCurrentStageTest.GetMeasurement(forcedParameter);

            // This test's ratio always uses this stage's best relaxed value. A missing or zero
            // denominator gives null, which avoids a division by zero and leaves the row's value
            // at "-".
            var localForcedMeasurement = relaxedBestCurrentStageMeasurement == null || relaxedBestCurrentStageMeasurement.Value == 0 ? null : new SpirometryMeasurement(derivedParameter, (forcedMeasurement.Value / relaxedBestCurrentStageMeasurement.Value) * 100);
            // Example: base FEV1 3.20 over base VC 4.00 gives 80. The ratio is null if either base
            // value is missing or the base VC is 0.
            var localForcedMeasurementBestBaseStage = forcedBestBaseStageMeasurement == null || relaxedBestBaseStageMeasurement == null || relaxedBestBaseStageMeasurement.Value == 0 ? null : new SpirometryMeasurement(derivedParameter, forcedBestBaseStageMeasurement.Value / relaxedBestBaseStageMeasurement.Value * 100);
            // The current-stage best uses the raw best forced value, not the localized one.
            var localForcedMeasurementBestCurrentStage = forcedBestCurrentStageMeasurement == null || relaxedBestCurrentStageMeasurement == null || relaxedBestCurrentStageMeasurement.Value == 0 ? null : new SpirometryMeasurement(derivedParameter, forcedBestCurrentStageMeasurement.Value / relaxedBestCurrentStageMeasurement.Value * 100);

            // The previous-best argument is null, so the variability columns of a ratio row keep
            // their defaults.
            return CreateDisplayMeasurement(derivedParameter, localForcedMeasurement, normalValue, testStage, test, forcedBestCurrentStageTest, localForcedMeasurementBestBaseStage, localForcedMeasurementBestCurrentStage, null, formatProvider);
        }

        /// <summary>
        /// Builds one row. Each column starts at "-" or "0" and is filled only when its inputs are
        /// present and positive. spiroMeasurement may be null for ratio rows, and test may be null
        /// for lung age and the volume differences.
        /// </summary>
        private DisplayMeasurement CreateDisplayMeasurement(SpirometryParameter parameter, IMeasurement spiroMeasurement, NormalValue normalValue, ushort testStage, ITest test, ITest bestCurrentStageTest, IMeasurement bestBaseStageForcedMeasurement, IMeasurement bestCurrentStageForcedMeasurement, IMeasurement previousBestCurrentStageForcedMeasurement, IFormatProvider formatProvider)
        {
            // Only the peak-time name can change. It becomes the time-to-PEF name when the test's
            // IsAts2019 is false.
            string ChangePeakTimeName(string instr)
            {
                string outstr = instr;
                if (instr.CompareTo(this.rp.GetString("ParamPeakTime")) == 0)
                {
                    if (test.IsAts2019 == false)
                    {
                        outstr = this.rp.GetString("ParamTimeToPef");
                    }
                }

                return outstr;
            }

            // The unit text is compared with resource unit strings further down. The formatter's
            // unit text must match them exactly for the change columns to be filled.
            var parameterInfo = ParameterProperties.GetInfo(parameter);
            var unit = this.formatter.GetUnitsString(parameter);

            // Keeps the number behind Value, and stays null whenever Value shows "-".
            double? rawValue = null;
            var forcedValue = "-";

            if (spiroMeasurement != null)
            {
                // Only positive values are shown, except for FivcMinusFvc, which is shown at any
                // value.
                // rawValue stays null when the value is hidden.
                if (spiroMeasurement.Value > 0 || spiroMeasurement.Id == (uint)SpirometryParameter.FivcMinusFvc)
                {
                    rawValue = spiroMeasurement.Value;
                    forcedValue = ConcatUnits(this.formatter.GetFormattedValue(parameter, spiroMeasurement.Value, formatProvider), unit);
                }
            }

            var predAbsLLN = "-";
            var predAbs = "-";
            var predZScore = "-";
            double? zScore = null;
            var predPercentile = "-";
            var predSD = "-";
            var testStageBaseResult = "-";
            var testStageBaseValue = "-";
            var testStageBaseRatio = "-";
            var testStageBaseNormalRatio = "-";
            var testStageCurrentRatio = "-";
            // These two "this stage best" columns default to "0", not "-". They keep "0" when this
            // test is the stage best or no change is computed.
            var testStageCurrentValue = "0";

            var testStageCurrentVolumeOfChange = "0";
            var testStageBaseVolumeOfChange = "-";

            var testStageCurrentRatioOfChange = "-";

            // From the second stage on, the LungAge value is hidden.
            if (testStage != 0)
            {
                // The null-conditional lets rows without a measurement pass this check.
                if (spiroMeasurement?.Id == (uint)SpirometryParameter.LungAge)
                {
                    forcedValue = "-";
                }

            }

            // Prediction and lower limit are formatted with units. The z-score columns are filled
            // only when the calculator returns a value.
            if (normalValue != null)
            {
                predAbs = ConcatUnits(this.formatter.GetFormattedValue(parameter, normalValue.Value, formatProvider), unit);
                predAbsLLN = ConcatUnits(this.formatter.GetFormattedValue(parameter, normalValue.LowerLimit, formatProvider), unit);
                // A null or non-SpirometryMeasurement value is passed to the calculator as null.
                zScore = ZScoreCalculator.CalculateZScore(spiroMeasurement as SpirometryMeasurement, normalValue);

                if (zScore.HasValue)
                {
                    predZScore = zScore.Value.ToString("f2");
                    // Example: measured 3.0, predicted 3.5 and z-score −1.00 give (3.0 − 3.5) /
                    // −1.00 = 0.50 for SDvalue.
                    var z = (spiroMeasurement.Value - normalValue.Value) / zScore.Value;
                    predSD = z.ToString("f2");
                    // The percentile is the calculator's fraction times 100, with one decimal.
                    var predPercentileValue = ZScoreCalculator.CalculateZPercent(zScore.HasValue ? zScore.Value : 0) * 100;
                    predPercentile = predPercentileValue.ToString("f1");
                }
            }

            var forcedValueStageOneRatio = "-";
            // Percent of normal uses this stage's best value, not this test's value. For example a
            // best of 4.0 against a prediction of 4.8 gives "83".
            if (bestCurrentStageForcedMeasurement != null && normalValue != null && bestCurrentStageForcedMeasurement.Value > 0)
            {
                // Only parameters measured in litres, L/s or L/min get a percent of normal.
                if (unit == rp.GetString("UnitsShortFormLitres") || unit == this.rp.GetString("UnitsShortFormLps") || unit == this.rp.GetString("UnitsShortFormLpm"))
                {
                    var value = bestCurrentStageForcedMeasurement.Value / normalValue.Value * 100;
                    forcedValueStageOneRatio = ConcatUnits(value.ToString("f0"), "%");
                }
            }

            // Base-stage comparisons need both the base-stage best and this stage's best, with
            // positive values or FivcMinusFvc.
            if (bestBaseStageForcedMeasurement != null && bestCurrentStageForcedMeasurement != null)
            {
                if ((bestBaseStageForcedMeasurement.Value > 0.0 || bestBaseStageForcedMeasurement.Id == (uint)SpirometryParameter.FivcMinusFvc) && (bestCurrentStageForcedMeasurement.Value > 0.0 || bestBaseStageForcedMeasurement.Id == (uint)SpirometryParameter.FivcMinusFvc))
                {
                    // At the first stage the base-stage columns stay "-", even when both bests
                    // exist.
                    if (testStage != 0)
                    {
                        // The base best is formatted without units.
                        testStageBaseResult = this.formatter.GetFormattedValue(parameter, bestBaseStageForcedMeasurement.Value, formatProvider);

                        // Ev, FivcMinusFvc and FvcMinusVc show the base result only, with no ratio or
                        // change.
                        if (spiroMeasurement.Id != (uint)SpirometryParameter.Ev && !(spiroMeasurement.Id == (uint)SpirometryParameter.FvcMinusVc) && !(spiroMeasurement.Id == (uint)SpirometryParameter.FivcMinusFvc))
                        {
                            // Example: base best 3.00 and current best 3.45 give VolOfChange 450
                            // mL, a ratio of "115" and a percent change of "15".
                            var fvcStage0 = Convert.ToDouble(bestBaseStageForcedMeasurement.Value);

                            var VolOfChange = 1000 * (bestCurrentStageForcedMeasurement.Value - fvcStage0);
                            var testStageBaseValueRaw = (bestCurrentStageForcedMeasurement.Value / fvcStage0) * 100;
                            testStageBaseRatio = ConcatUnits(testStageBaseValueRaw.ToString("f0"), "%");

                            if (unit == rp.GetString("UnitsShortFormLitres") || unit == this.rp.GetString("UnitsShortFormLps") || unit == this.rp.GetString("UnitsShortFormLpm"))
                            {
                                var pctChg = testStageBaseValueRaw - 100;
                                testStageBaseValue = ConcatUnits(pctChg.ToString("f0"), this.rp.GetString("UnitsShortFormPercent"));
                            }

                            // Compared with the literal "L", not the resource string, so the
                            // millilitre change appears only when the unit text is exactly "L".
                            if (unit == "L")
                            {
                                testStageBaseVolumeOfChange = ConcatUnits(VolOfChange.ToString("f0"), this.rp.GetString("UnitsShortFormMilliLitres"));
                            }

                            // For FEV1 and FVC, the mL change divided by 10 and then by the
                            // prediction in litres is the change as a percent of predicted. For
                            // example 450 / 10 / 4.5 = "10.0".
                            if (spiroMeasurement.Id == (uint)SpirometryParameter.Fev1 || spiroMeasurement.Id == (uint)SpirometryParameter.Fvc)
                            {
                                if (normalValue != null)
                                {
                                    var normchgRaw = (VolOfChange / 10) / normalValue.Value;
                                    testStageBaseNormalRatio = ConcatUnits(normchgRaw.ToString("f1"), "%");
                                }
                            }
                        }
                    }
                }
            }

            // This is a reference comparison. When this test is the stage best, the "this stage
            // best" columns keep "0".
            if (test != bestCurrentStageTest)
            {
                if (bestCurrentStageForcedMeasurement != null && spiroMeasurement != null)
                {
                    if (spiroMeasurement.Value > 0.0)
                    {
                        // Only FVC, FEV1 and PEF get a change against the stage best.
                        if (spiroMeasurement.Id == (uint)SpirometryParameter.Fvc || spiroMeasurement.Id == (uint)SpirometryParameter.Fev1 || spiroMeasurement.Id == (uint)SpirometryParameter.Pef)
                        {
                            var bestCurrentStageForcedValue = Convert.ToDouble(bestCurrentStageForcedMeasurement.Value);

                            // Example: test 3.80 against best 4.00 gives −5 % and −200 mL.
                            var maxValue = (spiroMeasurement.Value / bestCurrentStageForcedValue) * 100 - 100;
                            var maxChan = 1000 * (spiroMeasurement.Value - bestCurrentStageForcedValue);

							// The comparison is exact. A different test with a value equal to the
							// best falls into the previous-best branch instead.
							if (spiroMeasurement.Value != bestCurrentStageForcedValue)
							{
								testStageCurrentValue = ConcatUnits(maxValue.ToString("f0"), this.rp.GetString("UnitsShortFormPercent"));

								if (unit == this.rp.GetString("UnitsShortFormLitres"))
								{
									testStageCurrentVolumeOfChange = ConcatUnits(maxChan.ToString("f0"), this.rp.GetString("UnitsShortFormMilliLitres"));
								}

								// For L/s the millilitre figure is turned back into flow with two
								// decimals. For example PEF 8.50 against 9.00 gives "-0.50".
								if (unit == this.rp.GetString("UnitsShortFormLps"))
								{
									maxChan = maxChan / 1000;

									testStageCurrentVolumeOfChange = ConcatUnits(maxChan.ToString("f2"), this.rp.GetString("UnitsShortFormLps"));
								}

								// For L/min the same difference is multiplied by 60. For example
								// 8.50 against 9.00 gives "-30".
								if (unit == this.rp.GetString("UnitsShortFormLpm"))
								{
									maxChan = maxChan * 60 / 1000;

									testStageCurrentVolumeOfChange = ConcatUnits(maxChan.ToString("f0"), this.rp.GetString("UnitsShortFormLpm"));
								}
							}
							else if (previousBestCurrentStageForcedMeasurement != null && previousBestCurrentStageForcedMeasurement.Value != 0 && spiroMeasurement != null)
							{
								var previousValue = Convert.ToDouble(previousBestCurrentStageForcedMeasurement.Value);
								bestCurrentStageForcedValue = Convert.ToDouble(bestCurrentStageForcedMeasurement.Value);

								maxValue = ((spiroMeasurement.Value - previousValue) / bestCurrentStageForcedValue) * 100;
								maxChan = 1000 * (spiroMeasurement.Value - previousValue);

								testStageCurrentValue = ConcatUnits(maxValue.ToString("f0"), this.rp.GetString("UnitsShortFormPercent"));

								if (unit == this.rp.GetString("UnitsShortFormLitres"))
								{
									testStageCurrentVolumeOfChange = ConcatUnits(maxChan.ToString("f0"), this.rp.GetString("UnitsShortFormMilliLitres"));
								}

								if (unit == this.rp.GetString("UnitsShortFormLps"))
								{
									maxChan = maxChan / 1000;

									testStageCurrentVolumeOfChange = ConcatUnits(maxChan.ToString("f2"), this.rp.GetString("UnitsShortFormLps"));
								}

								if (unit == this.rp.GetString("UnitsShortFormLpm"))
								{
									maxChan = maxChan * 60 / 1000;

									testStageCurrentVolumeOfChange = ConcatUnits(maxChan.ToString("f0"), this.rp.GetString("UnitsShortFormLpm"));
								}
							}
						}
                    }
                }
            }

            // Stays "0" unless the best is positive or the parameter is FivcMinusFvc or FvcMinusVc.
            var forcedValueCurrent = "0";

            if (bestCurrentStageForcedMeasurement != null && spiroMeasurement != null)
            {
                if (bestCurrentStageForcedMeasurement.Value > 0.0 || spiroMeasurement.Id == (uint)SpirometryParameter.FvcMinusVc || spiroMeasurement.Id == (uint)SpirometryParameter.FivcMinusFvc)
                {
                    // BestValue is formatted without units, unlike Value.
                    forcedValueCurrent = this.formatter.GetFormattedValue(parameter, bestCurrentStageForcedMeasurement.Value, formatProvider);

                    // For FvcMinusVc the variability volume is this value in millilitres. The
                    // previous-best block below overwrites it whenever a non-zero previous best
                    // exists, so the order of these blocks matters.
                    if (spiroMeasurement.Id == (uint)SpirometryParameter.FvcMinusVc)
                    {
                        // Example: an FVC−VC of 0.20 gives "200" mL.
                        var evValue = spiroMeasurement.Value * 1000;
                        testStageCurrentRatioOfChange = ConcatUnits(evValue.ToString("f0"), this.rp.GetString("UnitsShortFormMilliLitres"));
                    }
                }
            }

            // Variability against the previous best applies only to positive values of Fev1, Fvc,
            // Pef and FvcMinusVc, and needs a non-zero previous best. Pef is expressed in flow
            // units, the others in millilitres.
            if (previousBestCurrentStageForcedMeasurement != null && previousBestCurrentStageForcedMeasurement.Value != 0 && spiroMeasurement != null)
            {
                if (spiroMeasurement.Value > 0.0)
                {
                    if (spiroMeasurement.Id == (uint)SpirometryParameter.Fvc || spiroMeasurement.Id == (uint)SpirometryParameter.Fev1 || spiroMeasurement.Id == (uint)SpirometryParameter.Pef || spiroMeasurement.Id == (uint)SpirometryParameter.FvcMinusVc)
                    {
                        // Holds the previous best of whichever of the four parameters this row is,
                        // despite the name.
                        var fvc = Convert.ToDouble(previousBestCurrentStageForcedMeasurement.Value);

                        var maxChan = fvc;

                        if (spiroMeasurement.Id != (uint)SpirometryParameter.Pef)
                        {
                            // Example: a value of 4.10 against a previous best of 3.95 gives "150"
                            // mL.
                            maxChan = 1000 * (spiroMeasurement.Value - fvc);

                            testStageCurrentRatioOfChange = ConcatUnits(maxChan.ToString("f0"), this.rp.GetString("UnitsShortFormMilliLitres"));
                        }
                        else
                        {
                            if (unit == this.rp.GetString("UnitsShortFormLps"))
                            {
                                // For PEF in L/s the difference is shown directly. For example
                                // 9.00 against 8.60 gives "0.40".
                                maxChan = spiroMeasurement.Value - fvc;
                                testStageCurrentRatioOfChange = ConcatUnits(maxChan.ToString("f2"), this.rp.GetString("UnitsShortFormLps"));
                            }

                            if (unit == this.rp.GetString("UnitsShortFormLpm"))
                            {
                                // For PEF in L/min the difference is multiplied by 60. For example
                                // 9.00 against 8.60 gives "24".
                                maxChan = (spiroMeasurement.Value - fvc) * 60;
                                testStageCurrentRatioOfChange = ConcatUnits(maxChan.ToString("f0"), this.rp.GetString("UnitsShortFormLpm"));
                            }
                        }

                        var VarPcRaw = Convert.ToDouble(previousBestCurrentStageForcedMeasurement.Value);
                        // Example: 4.10 against 3.95 gives 103.8 − 100, shown as "4" %.
                        var VarPc = spiroMeasurement.Value / VarPcRaw * 100 - 100;
                        testStageCurrentRatio = ConcatUnits(VarPc.ToString("f0"), this.rp.GetString("UnitsShortFormPercent"));
                    }
                }
            }

            var fvcAcceptable = false;
            var fvcUsable = false;
            var fev1Acceptable = false;
            var fev1Usable = false;
            // The grade is 4 when there is no test and 0 for parameters other than Fev1 and Fvc.
            // For Fev1 and Fvc it is 2 when only usable and 1 when acceptable. Acceptable is
            // checked second, so it wins when both are true; the grade stays 4 when neither is
            // true.
            uint quality = 4;

            if (test != null)
            {
                fvcAcceptable = test.IsFvcAcceptable;
                fvcUsable = test.IsFvcUsable;
                fev1Acceptable = test.IsFev1Acceptable;
                fev1Usable = test.IsFev1Usable;
                // A null measurement falls through to the else branch, so a ratio row with a test
                // gets grade 0.
                if (spiroMeasurement?.Id == (uint)SpirometryParameter.Fvc)
                {
                    if (fvcUsable)
                    {
                        quality = 2;
                    }
                    if (fvcAcceptable)
                    {
                        quality = 1;
                    }
                }
                else if (spiroMeasurement?.Id == (uint)SpirometryParameter.Fev1)
                {
                    if (fev1Usable)
                    {
                        quality = 2;
                    }
                    if (fev1Acceptable)
                    {
                        quality = 1;
                    }
                }
                else
                {
                    quality = 0;
                }
            }

            // The name is the resource for "Param" plus the enum name, possibly renamed by
            // ChangePeakTimeName. Units are fetched from the formatter again.
            return new DisplayMeasurement
            {
                Name = ChangePeakTimeName(this.rp.GetString("Param" + parameter)),
                RawValue = rawValue,
                Value = forcedValue,
                Parameter = parameter,
                Units = this.formatter.GetUnitsString(parameter),
                NormalValue = predAbs,
                PercentOfNormal = forcedValueStageOneRatio,
                ZScore = predZScore,
                ZScoreValue = zScore,
                Percentile = predPercentile,
                SDvalue = predSD,
                BestBaseResult = testStageBaseResult,
                PercentOfBaseStageBest = testStageBaseRatio,
                PercentChangeFromBaseStageBest = testStageBaseValue,
                PercentChangeDivNormal = testStageBaseNormalRatio,
                MlChangeFromBaseStageBest = testStageBaseVolumeOfChange,
                PercentOfThisStageBest = testStageCurrentValue,
                LowerLimit = predAbsLLN,
                MlChangeFromThisStageBest = testStageCurrentVolumeOfChange,
                DisplayIndex = parameterInfo.DisplayIndex,
                BestValue = forcedValueCurrent,
                VariabilityVolume = testStageCurrentRatioOfChange,
                VariabilityPercent = testStageCurrentRatio,
                Acceptability = quality
            };
        }

        /// <summary>
        /// Returns a string made from value plus units if valuesWithUnits is true
        /// otherwise returns just the value
        /// </summary>
        public string ConcatUnits(string value, string units)
        {
            if (valuesWithUnits)
            {
                return value + " " + units;
            }
            else
            {
                return value;
            }
        }
        /// <summary>
        /// Same as ConcatUnits but with no space. For example "75" and "%" give "75%" when
        /// valuesWithUnits is set, and just "75" otherwise.
        /// </summary>
        public string ConcatUnitsNoSpace(string value, string units)
        {
            if (valuesWithUnits)
            {
                return value + units;
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Builds rows for a relaxed test. Returns an empty list when the test or this stage's best
        /// is null. Vc is never shown.
        /// </summary>
        public IList<DisplayMeasurement> Compile(SpirometryRelaxedTest test, SpirometryRelaxedTest bestBaseStageTest, SpirometryRelaxedTest bestCurrentStageTest, SpirometryRelaxedTest previousBestCurrentStageTest, IPatient patient, IFormatProvider formatProvider = null)
        {
            var displayMeasurements = new List<DisplayMeasurement>();

            if (test == null || bestCurrentStageTest == null)
            {
                return displayMeasurements;
            }

            foreach (var measurement in test.Measurements)
            {
                var spiroMeasurement = measurement as ISpirometryMeasurement;

                // The Id is compared as uint with the Vc enum value. Every other spirometry
                // measurement of the test gets a row.
                if (spiroMeasurement != null && spiroMeasurement.Id != (uint)SpirometryParameter.Vc)
                {
                    var parameterInfo = ParameterProperties.GetInfo(spiroMeasurement.Parameter);

                    // val is the same value as a double. It gates the base-stage and
                    // this-stage-best columns below.
                    var val = Convert.ToDouble(spiroMeasurement.Value);

                    var unit = this.formatter.GetUnitsString(spiroMeasurement.Parameter);

                    var forcedValue = "-";
                    // Only positive values are shown. Zero and negative values stay "-".
                    if (spiroMeasurement != null && spiroMeasurement.Value > 0)
                    {
                        forcedValue = ConcatUnits(this.formatter.GetFormattedValue(spiroMeasurement.Parameter, spiroMeasurement.Value, formatProvider), unit);
                    }

                    var normal = normalValueSet.GetNormal(spiroMeasurement.Parameter, patient);
                    var predAbsLLN = "-";
                    var predAbs = "-";
                    var predZScore = "-";
                    double? zScore = null;
                    var predPercentile = "-";
                    var predSD = "-";

                    // Unlike forced rows, the z-score, SD and percentile here are computed from
                    // this stage's best value, not from this test's value.
                    if (normal != null && bestCurrentStageTest != null)
                    {
                        var currentStage = bestCurrentStageTest.GetMeasurement(spiroMeasurement.Parameter);
                        if (spiroMeasurement.Id == (uint)SpirometryParameter.Ivc || spiroMeasurement.Id == (uint)SpirometryParameter.Evc)
                        {
                            currentStage = bestCurrentStageTest.GetMeasurement(SpirometryParameter.Vc); //inspiratory capacity is always based on vc
                        }

                        predAbs = ConcatUnits(this.formatter.GetFormattedValue(spiroMeasurement.Parameter, normal.Value, formatProvider), unit);
                        predAbsLLN = ConcatUnits(this.formatter.GetFormattedValue(spiroMeasurement.Parameter, normal.LowerLimit, formatProvider), unit);
                        zScore = ZScoreCalculator.CalculateZScore(currentStage as SpirometryMeasurement, normal);

                        if (zScore.HasValue)
                        {
                            predZScore = zScore.Value.ToString("f2");
                            var z = (currentStage.Value - normal.Value) / zScore.Value;
                            predSD = z.ToString("f2");
                            var predPercentileValue = ZScoreCalculator.CalculateZPercent(zScore.HasValue ? zScore.Value : 0) * 100;
                            predPercentile = predPercentileValue.ToString("f1");
                        }
                    }

                    var forcedValueStageOneRatio = "-";
                    // Percent of normal also uses this stage's best, and needs this test's value
                    // to be non-zero. For example a best of 4.0 against a prediction of 5.0 gives
                    // "80".
                    if (normal != null && spiroMeasurement.Value != 0 && bestCurrentStageTest != null)
                    {
                        if (unit == this.rp.GetString("UnitsShortFormLitres") || unit == this.rp.GetString("UnitsShortFormLps") || unit == this.rp.GetString("UnitsShortFormLpm"))
                        {
                            var currentStage = bestCurrentStageTest.GetMeasurement(spiroMeasurement.Parameter);
                            if (spiroMeasurement.Id == (uint)SpirometryParameter.Ivc || spiroMeasurement.Id == (uint)SpirometryParameter.Evc)
                            {
                                currentStage = bestCurrentStageTest.GetMeasurement(SpirometryParameter.Vc); //inspiratory capacity is always based on vc
                            }

                            var value = currentStage.Value / normal.Value * 100;
                            forcedValueStageOneRatio = ConcatUnits(value.ToString("f0"), this.rp.GetString("UnitsShortFormPercent"));
                        }
                    }

                    var testStageCurrentValue = "-";
                    var testStageCurrentRatio = "-";
                    var testStageBaseVolumeOfChange = "-";
                    var testStageBaseResult = "-";

                    // Base-stage comparisons run only from stage 1 onward. They compare this
                    // stage's best, or its VC for Evc and Ivc, with the base best of the same
                    // parameter.
                    if (bestBaseStageTest != null && test.Stage != 0 && bestCurrentStageTest != null)
                    {
                        var testStageBaseResultValue = bestBaseStageTest.GetMeasurement(spiroMeasurement.Parameter);
                        var testStageMeasurementValue = bestCurrentStageTest.GetMeasurement(spiroMeasurement.Parameter);

                        if (spiroMeasurement.Id == (uint)SpirometryParameter.Ivc || spiroMeasurement.Id == (uint)SpirometryParameter.Evc)
                        {
                            testStageMeasurementValue = bestCurrentStageTest.GetMeasurement(SpirometryParameter.Vc); //inspiratory capacity is always based on vc
                        }

                        if (testStageBaseResultValue != null && val > 0)
                        {
                            testStageBaseResult = this.formatter.GetFormattedValue((SpirometryParameter)testStageBaseResultValue.Id, testStageBaseResultValue.Value, formatProvider);

                            var testStageBase = Convert.ToDouble(testStageBaseResultValue.Value);

                            // Example: base 3.50 and current best 3.85 give "110" %, a change of
                            // "10" % and "350" mL.
                            var testStageBaseValueRaw = testStageMeasurementValue.Value / testStageBase * 100;
                            var VolOfChange = 1000 * (testStageMeasurementValue.Value - testStageBase);

                            testStageCurrentValue = ConcatUnits(testStageBaseValueRaw.ToString("f0"), this.rp.GetString("UnitsShortFormPercent"));

                            // A base value of 0 with a positive best makes the ratio infinite. The
                            // percent and millilitre change columns then stay "-".
                            if (!Double.IsInfinity(testStageBaseValueRaw))
                            {
                                if (unit == this.rp.GetString("UnitsShortFormLitres") || unit == this.rp.GetString("UnitsShortFormLps") || unit == this.rp.GetString("UnitsShortFormLpm"))
                                {
                                    var pctChg = testStageBaseValueRaw - 100;
                                    testStageCurrentRatio = ConcatUnits(pctChg.ToString("f0"), this.rp.GetString("UnitsShortFormPercent"));
                                    if (testStageCurrentRatio == "Infinity %")
                                    {
                                        testStageCurrentRatio = "-";
                                    }
                                }

                                // Millilitres are shown only when the unit text is exactly the
                                // literal "L".
                                if (unit == "L")
                                {
                                    testStageBaseVolumeOfChange = ConcatUnits(VolOfChange.ToString("f0"), this.rp.GetString("UnitsShortFormMilliLitres"));
                                }
                            }
                        }
                    }

                    var percentOfThisStageBest = "-";
                    var mlChangeFromThisStageBest = "-";

                    // For Evc and Ivc, this value is compared with this stage's IC. When the IC
                    // is missing or 0, it falls back to IVC.
                    if (spiroMeasurement.Id == (uint)SpirometryParameter.Evc || spiroMeasurement.Id == (uint)SpirometryParameter.Ivc)
                    {
                        if (bestCurrentStageTest != null)
                        {
                            var capacity = bestCurrentStageTest.GetMeasurement(SpirometryParameter.Ic);

                            if (capacity == null || capacity.Value == 0)
                            {
                                capacity = bestCurrentStageTest.GetMeasurement(SpirometryParameter.Ivc);
                            }

                            // Example: EVC 3.00 against an IC of 2.50 gives "20" % and "500" mL.
                            if (capacity != null && val > 0 && spiroMeasurement.Value > 0)
                            {
                                var bestCurrentStageVal = Convert.ToDouble(capacity.Value);
                                var value = (val / bestCurrentStageVal) * 100 - 100;
                                var volume = 1000 * (val - bestCurrentStageVal);

                                percentOfThisStageBest = ConcatUnits(value.ToString("f0"), this.rp.GetString("UnitsShortFormPercent"));
                                mlChangeFromThisStageBest = ConcatUnits(volume.ToString("f0"), this.rp.GetString("UnitsShortFormMilliLitres"));
                            }
                        }
                        else
                        {
                            percentOfThisStageBest = "0";
                            mlChangeFromThisStageBest = "0";
                        }
                    }

                    var forcedValueCurrentAbs = "0";

                    // The best value is shown only when both this value and the best are positive.
                    // Evc and Ivc show the VC of the best instead.
                    if (bestCurrentStageTest != null)
                    {
                        // The best measurement is first looked up by this row's own parameter, and
                        // must be positive before the Evc/Ivc swap to VC.
                        var bestCurrentMeasurement = bestCurrentStageTest.GetMeasurement(spiroMeasurement.Parameter);

                        if (bestCurrentMeasurement != null && spiroMeasurement != null && spiroMeasurement.Value > 0 && bestCurrentMeasurement.Value > 0)
                        {
                            if (spiroMeasurement.Id == (uint)SpirometryParameter.Evc || spiroMeasurement.Id == (uint)SpirometryParameter.Ivc)
                            {
                                bestCurrentMeasurement = bestCurrentStageTest.GetMeasurement(SpirometryParameter.Vc); //inspiratory capacity is always based on vc
                                forcedValueCurrentAbs = this.formatter.GetFormattedValue(SpirometryParameter.Vc, bestCurrentMeasurement.Value, formatProvider);
                            }
                            else
                            {
                                forcedValueCurrentAbs = this.formatter.GetFormattedValue(spiroMeasurement.Parameter, bestCurrentMeasurement.Value, formatProvider);
                            }
                        }
                    }

                    var variabilityVolume = "-";
                    var variabilityPercent = "-";

                    // Variability against the previous best is computed only for Evc and Ivc,
                    // using the previous best's VC. All other relaxed parameters keep "-".
                    if (previousBestCurrentStageTest != null && spiroMeasurement != null && spiroMeasurement.Value > 0)
                    {
                        if (spiroMeasurement.Id == (uint)SpirometryParameter.Evc || spiroMeasurement.Id == (uint)SpirometryParameter.Ivc)
                        {
                            var previous = previousBestCurrentStageTest.GetMeasurement(SpirometryParameter.Vc); //inspiratory capacity is always based on vc

                            // Example: this value 3.20 against a previous VC of 3.00 gives "200"
                            // mL and "7" %.
                            var bestCurrentStageVal = Convert.ToDouble(previous.Value);

                            if (bestCurrentStageVal != 0)
                            {
                                var bestCurrentChan = 1000 * (spiroMeasurement.Value - bestCurrentStageVal);

                                variabilityVolume = ConcatUnits(bestCurrentChan.ToString("f0"), this.rp.GetString("UnitsShortFormMilliLitres"));

                                bestCurrentStageVal = Convert.ToDouble(previous.Value);

                                bestCurrentStageVal = (spiroMeasurement.Value / bestCurrentStageVal) * 100 - 100;

                                variabilityPercent = ConcatUnits(bestCurrentStageVal.ToString("f0"), this.rp.GetString("UnitsShortFormPercent"));
                            }
                        }

                    }

                    // RawValue and Acceptability are not assigned, unlike forced rows. The row is
                    // still filtered by AddMeasurement.
                    AddMeasurement(displayMeasurements, new DisplayMeasurement
                    {
                        Name = this.rp.GetString("Param" + spiroMeasurement.Parameter),
                        Value = forcedValue,
                        Parameter = spiroMeasurement.Parameter,
                        Units = this.formatter.GetUnitsString(spiroMeasurement.Parameter),
                        NormalValue = predAbs,
                        PercentOfNormal = forcedValueStageOneRatio,
                        ZScore = predZScore,
                        ZScoreValue = zScore,
                        Percentile = predPercentile,
                        SDvalue = predSD,
                        BestBaseResult = testStageBaseResult,
                        PercentOfBaseStageBest = testStageCurrentValue,
                        PercentChangeFromBaseStageBest = testStageCurrentRatio,
                        MlChangeFromBaseStageBest = testStageBaseVolumeOfChange,
                        LowerLimit = predAbsLLN,
                        PercentOfThisStageBest = percentOfThisStageBest,
                        MlChangeFromThisStageBest = mlChangeFromThisStageBest,
                        DisplayIndex = parameterInfo.DisplayIndex,
                        BestValue = forcedValueCurrentAbs,
                        VariabilityVolume = variabilityVolume,
                        VariabilityPercent = variabilityPercent
                    });
                }
            }

            // Sorting is stable, so relaxed rows with the same DisplayIndex keep the test's
            // measurement order.
            return displayMeasurements
                .OrderBy(o => o.DisplayIndex)
                .ToList();

        }

    }
}
