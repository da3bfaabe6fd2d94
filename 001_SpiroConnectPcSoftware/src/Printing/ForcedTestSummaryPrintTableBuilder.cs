/*
 * Builds the printable summary table of forced spirometry trials in an examination, with columns
 * for stage, FEV1, FVC, PEF, quality, variability, time and date. Build adds the columns, then
 * goes through stages 0 to 3 and adds one row for each forced trial at that stage, unless the
 * trial is excluded or marked as the individual best. BuildForcedSummaryRow fills each row by
 * walking the table's columns in order and switching on each column ID, so the cell order follows
 * the column order set in Build. For an ATS/ERS 2019 exam, a one-cell colour legend row from
 * BuildTextRow is added after all trial rows.
 */
using System;
using System.Drawing;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.Display;
using SpiroConnectPcSoftware.ViewModels;
using SpiroConnectPcSoftware.ViewModels.Tests;
using LorveTor.Business.Spirometry.Quality.Ats;
using LorveTor.WindowsForms.Printing;
using LorveTor.Common.DateFormatting;
using LorveTor.Common;
using SpiroConnect.Results;
using SpiroConnect.Common.Settings;
using SpiroConnectPcSoftware;

namespace SpiroConnectPcSoftware.Printing
{
    public class ForcedTestSummaryPrintTableBuilder
    {
        public static PrintTable Build(SpirometryExamination exam, SpiroConnectSettings settings, bool bestOnly, IDisplayMeasurementCompiler displayMeasurementCompiler, IResourceProvider rp, int maxWidth)
        {
            // The quality column gets whatever width is left after the fixed columns: stage 270,
            // the three parameter columns 450 (3 × 150), time 110, date 210 and variability 570,
            // which is 1610 in all. For example, a maxWidth of 2000 leaves 390, and a maxWidth
            // below 1610 leaves no positive width.
            int columnWidthQuality = maxWidth - 270 - 450
                - 110 - 210 - 570;
            PrintTable table = new PrintTable();
            // The stage column has an empty header and uses the label font and the table's header
            // colours, passed through GreyScaleConverter, so it reads like a row header; its cell
            // is added before the column loop in BuildForcedSummaryRow.
            table.Columns.Add(new PrintTable.Column(TestSummaryTableColumns.Column_Stage, "", 270,
                    StringAlignment.Near, StringAlignment.Near,
                    false,
                    CustomPrintDocument.fontLabel, CustomPrintDocument.GreyScaleConverter(table.ColourHeaderBackground, false), CustomPrintDocument.GreyScaleConverter(table.ColourHeaderText, false)));
            table.Columns.Add(new PrintTable.Column(TestSummaryTableColumns.Column_FEV1, rp.GetString("ParamFev1"), 150, StringAlignment.Center, StringAlignment.Center));
            table.Columns.Add(new PrintTable.Column(TestSummaryTableColumns.Column_FVC, rp.GetString("ParamFvc"), 150, StringAlignment.Center, StringAlignment.Center));
            table.Columns.Add(new PrintTable.Column(TestSummaryTableColumns.Column_PEF, rp.GetString("ParamPef"), 150, StringAlignment.Center, StringAlignment.Center));
            // no need for a seperate column for FEV1/FVC as it's shown in the pdf chart
            table.Columns.Add(new PrintTable.Column(TestSummaryTableColumns.Column_Quality, rp.GetString("Quality"), columnWidthQuality, StringAlignment.Center, StringAlignment.Near));

            string variabilityColumnHeader;
            // Only the ATS/ERS 2019 acceptance criteria switch the variability header to the label
            // that includes PEF; every other criteria value uses the plain label.
            if (settings.SpirometrySettings.AcceptanceCriteria == AcceptanceCriteriaTypes.ATSERS2019)
            {
                variabilityColumnHeader = rp.GetString("VariancePercentPrintLabelWithPEF");
            }
            else
            {
                variabilityColumnHeader = rp.GetString("VariancePercentPrintLabel");
            }

            // Columns must be added in the order their cells should appear, because each row is
            // filled by iterating over table.Columns.
            table.Columns.Add(new PrintTable.Column(TestSummaryTableColumns.Column_Var, variabilityColumnHeader, 570, StringAlignment.Center, StringAlignment.Center));

            table.Columns.Add(new PrintTable.Column(TestSummaryTableColumns.Column_Time, rp.GetString("Time"), 110, StringAlignment.Center, StringAlignment.Center));
            table.Columns.Add(new PrintTable.Column(TestSummaryTableColumns.Column_Date, rp.GetString("Date"), 210, StringAlignment.Center, StringAlignment.Center));

            // Best trials are chosen using the forced best criteria from the spirometry settings.
            ForcedBestTestCalculator bestForcedCalc = new ForcedBestTestCalculator(exam, settings.SpirometrySettings.ForcedBestCriteria);



            // Only stages 0 to 3 are visited, so a trial with a higher stage never gets a row.
            // Rows come out grouped by ascending stage, and within a stage they keep the order of
            // exam.GetTests.
            for (ushort stage = 0; stage <= 3; stage++)
            {
                ITest best = bestForcedCalc.GetBestTest(stage, TestType.ForcedSpirometry);
                foreach (ITest test in exam.GetTests(TestType.ForcedSpirometry))
                {
                    // Every forced test is cast to Test, and rows also cast to SpirometryTest, so
                    // a test of any other type throws InvalidCastException.
                    Test t = (Test)test;
                    if (t.Stage == stage)
                    {
                        // Excluded trials are dropped as well as the individual best.
                        if (t.IsBest != BestCriteria.IndividualBest && !t.Excluded)
                        {
                            // the job of this page is to show ALL trials except user-selected best
                            PrintTable.Row row = BuildForcedSummaryRow((SpirometryTest)t, (SpirometryTest)best, table, exam, displayMeasurementCompiler, rp, settings);
                            table.Rows.Add(row);
                        }
                    }
                }
            }

            // The legend comes after every trial row; BuildTextRow makes it a single centred cell
            // in black.
            if (exam.isAts2019)
            {
                var atsLegend = BuildTextRow(rp.GetString("AtsErs2019PrintColourString"), table, Color.Black);
                table.Rows.Add(atsLegend);
            }

            table.Title = rp.GetString("ForcedTestsSummary");

            return table;
        }

        /// <summary>
        /// Each call makes its own ForcedBestTestCalculator and looks up the stage 0 best and the
        /// best for this trial's stage. It then compiles display measurements that compare the
        /// trial with those bests, and these feed the variability cell. The stage cell is added
        /// first, and then one cell is added for each non-stage column.
        /// </summary>
        protected static PrintTable.Row BuildForcedSummaryRow(SpirometryTest forcedTest, SpirometryTest bestForcedTest, PrintTable table, SpirometryExamination exam, IDisplayMeasurementCompiler displayMeasurementCompiler, IResourceProvider rp, SpiroConnectSettings settings)
        {
            // The formatter applies the configured flow units and MVV factor to every value and
            // unit string in this row.
            ParameterFormatter formatter = new ParameterFormatter(rp, settings.DisplaySettings.FlowUnits, settings.SpirometrySettings.MvvFactor);

            ForcedBestTestCalculator bestForcedCalc = new ForcedBestTestCalculator(exam, settings.SpirometrySettings.ForcedBestCriteria);
            ITest bestBaseForcedTest = bestForcedCalc.GetBestTest(0, TestType.ForcedSpirometry);
            // The stage best is passed twice to Compile, and the two remaining comparison slots
            // are null.
            ITest bestForcedTestForStage = bestForcedCalc.GetBestTest(forcedTest.Stage, TestType.ForcedSpirometry);

            // We'll use compiled measurements for this so we have the variability values already calculated
            // The availability of strings in DisplayMeasurement{} makes it much more convenient to use here
            var displayMeasurements = displayMeasurementCompiler.Compile(forcedTest as SpirometryForcedTest,
                bestBaseForcedTest as SpirometryForcedTest, bestForcedTestForStage as SpirometryForcedTest,
                bestForcedTestForStage as SpirometryForcedTest, null, null, exam.Patient);

            TestFormatter testFormatter = new TestFormatter(rp);

            PrintTable.Row row = new PrintTable.Row(false, false, null);
            // The second argument is true for any IsBest value whose integer is non-zero. The last
            // argument is always false for rows that come from Build, because Build filters out
            // IndividualBest.
            row.Cells.Add(new PrintTable.Cell(testFormatter.GetTestStageString((int)forcedTest.Stage, (uint)(int)forcedTest.IsBest != 0, forcedTest.IsUserBest, forcedTest.IsBest == BestCriteria.IndividualBest)));

            bool showAtsInfo = false;

            foreach (PrintTable.Column col in table.Columns)
            {
                switch (col.ID)
                {
                    case TestSummaryTableColumns.Column_Stage:
                        // Column is included for alignment purposes in the table, but is not data
                        // 3.3.12 now used for showing trial stage
                        break;

                    case TestSummaryTableColumns.Column_Date:
                        {
                            // The date uses the configured date format and separator, not the
                            // culture's format.
                            DateTimeFormatter dateHelper = new DateTimeFormatter(settings.DisplaySettings.DateFormat, settings.DisplaySettings.DateSeparator);
                            row.Cells.Add(new PrintTable.Cell(dateHelper.GetShortDateString(forcedTest.DateTime)));
                        }
                        break;

                    case TestSummaryTableColumns.Column_Time:
                        // The time uses the current culture's short time pattern.
                        row.Cells.Add(new PrintTable.Cell(forcedTest.DateTime.ToShortTimeString()));
                        break;

                    case TestSummaryTableColumns.Column_FEV1:
                        {
                            // A missing FEV1 measurement gives a plain "?" cell in both the ATS
                            // 2019 branch and the other branch.
                            var measurementFev1 = forcedTest.GetMeasurement(SpirometryParameter.Fev1);
                            if (forcedTest.IsAts2019)
                            {
                                showAtsInfo = true;
                                var forcedTestCast = forcedTest as SpirometryForcedTest;
                                var fev1Colour = Color.Red; // not acceptable if not flagged green or amber
                                // For ATS 2019 trials, an accept flag of 1 gives green, 2 gives
                                // dark orange, and any other value, including 0, leaves it red.
                                if (forcedTestCast.Fev1AcceptFlag == 1)
                                {
                                    fev1Colour = Color.Green;
                                }
                                else if (forcedTestCast.Fev1AcceptFlag == 2)
                                {
                                    fev1Colour = Color.DarkOrange;
                                }

                                row.Cells.Add(measurementFev1 != null ? new PrintTable.Cell($"{formatter.GetFormattedValueWithUnits(SpirometryParameter.Fev1, measurementFev1.Value)}", null, fev1Colour) : new PrintTable.Cell("?"));
                            }
                            else
                            {
                                row.Cells.Add(measurementFev1 != null ? new PrintTable.Cell($"{formatter.GetFormattedValueWithUnits(SpirometryParameter.Fev1, measurementFev1.Value)}") : new PrintTable.Cell("?"));
                            }
                        }
                        break;

                    case TestSummaryTableColumns.Column_FVC:
                        {
                            showAtsInfo = true;
                            var measurementFvc = forcedTest.GetMeasurement(SpirometryParameter.Fvc);
                            // Uses the same colour scheme as FEV1, but driven by FvcAcceptFlag: 1
                            // is green, 2 is dark orange, and anything else is red.
                            if (forcedTest.IsAts2019)
                            {
                                var forcedTestCast = forcedTest as SpirometryForcedTest;
                                var fvcColour = Color.Red; // not acceptable if not flagged green or amber
                                if (forcedTestCast.FvcAcceptFlag == 1)
                                {
                                    fvcColour = Color.Green;
                                }
                                else if (forcedTestCast.FvcAcceptFlag == 2)
                                {
                                    fvcColour = Color.DarkOrange;
                                }
                                row.Cells.Add(measurementFvc != null ? new PrintTable.Cell($"{formatter.GetFormattedValueWithUnits(SpirometryParameter.Fvc, measurementFvc.Value)}", null, fvcColour) : new PrintTable.Cell("?"));
                            }
                            else
                            {
                                row.Cells.Add(measurementFvc != null ? new PrintTable.Cell($"{formatter.GetFormattedValueWithUnits(SpirometryParameter.Fvc, measurementFvc.Value)}") : new PrintTable.Cell("?"));
                            }
                        }
                        break;

                    case TestSummaryTableColumns.Column_PEF:
                        // PEF is never coloured, whatever the ATS mode, and a missing measurement
                        // shows "?".
                        IMeasurement measurementPef = forcedTest.GetMeasurement(SpirometryParameter.Pef);

                        var measurementPefValue = measurementPef == null ? "?" : formatter.GetFormattedValueWithUnits(SpirometryParameter.Pef, measurementPef.Value);
                        row.Cells.Add(new PrintTable.Cell(measurementPefValue));

                        break;

                    case TestSummaryTableColumns.Column_Quality:

                        // The as cast gives null for any test that is not a SpirometryForcedTest;
                        // the text then stays "-" and the colour stays dark orange.
                        SpirometryForcedTest forcedTestCast2 = forcedTest as SpirometryForcedTest;
                        string qualityText = "-";
                        if (forcedTestCast2 != null)
                        {
                            // The quality text comes from the trial's ATS quality flags read as a
                            // uint, with short blow hidden and the wording chosen by the trial's
                            // ATS 2019 flag.
                            qualityText = new AtsQualityStringProvider(new AtsQualityCheckDisplayPriority(hideShortBlow: true),
                                rp, forcedTest.IsAts2019).GetString((uint)forcedTestCast2.AtsQuality);
                        }

                        // Starts from dark orange, and plain Acceptable turns it green. The bit
                        // checks below then take over: the ForceGoodQuality flag forces green, and
                        // if it is clear, any of the four listed failure bits forces red.
                        Color qualityColour = Color.DarkOrange;
                        // The switch only matches exact values, so a combined value falls through.
                        // For example, GoodBlow plus SlowStart does not match GoodBlow, stays dark
                        // orange, and then turns red at the SlowStart check below. A null cast
                        // matches no case either.
                        switch (forcedTestCast2?.AtsQuality)
                        {
                            case AtsQualityFlags.Unknown:
                                qualityColour = Color.DarkOrange;
                                break;
                            case AtsQualityFlags.GoodBlow:
                                qualityColour = Color.Green;
                                break;
                        }

                        // ForceGoodQuality wins over every failure bit, because the failure checks
                        // are only reached when it is clear.
                        if (forcedTestCast2 != null && ((uint)forcedTestCast2.AtsQuality & (uint)AtsQualityFlags.ForceGoodQuality) > 0)
                        {
                            qualityColour = Color.Green;
                        }
                        else if (forcedTestCast2 != null)
                        {
                            // These four checks are independent and each one only sets red, so
                            // their order makes no difference and several set bits give the same
                            // result as one.
                            if (((uint)forcedTestCast2.AtsQuality & (uint)AtsQualityFlags.Hesitation) > 0)
                            {
                                qualityColour = Color.Red;
                            }
                            if (((uint)forcedTestCast2.AtsQuality & (uint)AtsQualityFlags.SlowStart) > 0)
                            {
                                qualityColour = Color.Red;
                            }
                            if (((uint)forcedTestCast2.AtsQuality & (uint)AtsQualityFlags.PoorEffort) > 0)
                            {
                                qualityColour = Color.Red;
                            }
                            if (((uint)forcedTestCast2.AtsQuality & (uint)AtsQualityFlags.AbruptEnd) > 0)
                            {
                                qualityColour = Color.Red;
                            }
                        }

                        row.Cells.Add(new PrintTable.Cell(qualityText, null, qualityColour));

                        break;

                    case TestSummaryTableColumns.Column_Var:
                        {
                            var vsg = new VariabilitySummaryGenerator(rp, settings);
                            // The variability text is built from the display measurements compiled
                            // at the top of this method, which already hold the comparison against
                            // the stage best.
                            var vsText = vsg.GenerateForPrint(forcedTest, displayMeasurements);

                            // Individual-best trials get an empty variability cell. Build never
                            // passes such a trial, so this only applies to other callers.
                            if (forcedTest.IsBest == BestCriteria.IndividualBest)
                            {
                                vsText = "";
                            }

                            // The small font and a transparent colour are passed for this cell,
                            // unlike the other cells, which pass no font.
                            row.Cells.Add(new PrintTable.Cell(vsText, CustomPrintDocument.fontSmall, Color.Transparent));
                        }
                        break;
                }
            }

            return row;
        }

        /// <summary>
        /// Builds a row with a single text cell spread across the whole table width. The cell is
        /// centred in the normal font, ignores the first column's alignment, and is not bold.
        /// </summary>
        protected static PrintTable.Row BuildTextRow(string text, PrintTable table, Color colour)
        {
            PrintTable.Row row = new PrintTable.Row(null);

            PrintTable.Cell cell = new PrintTable.Cell(text);
            cell.ColourText = colour;
            cell.Align = StringAlignment.Center;
            cell.UseColAlignment = false;
            cell.Font = CustomPrintDocument.fontNormal;

            row.Cells.Add(cell);
            row.OneColumnRow = true;
            row.Bold = false;

            return row;
        }
    }
}
