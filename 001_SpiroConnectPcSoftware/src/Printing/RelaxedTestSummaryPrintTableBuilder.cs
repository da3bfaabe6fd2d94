/*
 * Builds the printable summary table of relaxed (VC) spirometry trials, with columns for stage,
 * VC, variability, time and date. Build adds the columns, then goes through stages 0 to 2 and adds
 * one row for every relaxed trial at each stage, with no filter for exclusion or best status.
 * BuildRelaxedSummaryRow compiles display measurements against the stage's best VC trial, then
 * fills cells by walking the table columns in order, so the cell order follows the column order
 * set in Build.
 */
using System;
using System.Drawing;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Common;
using LorveTor.Business.Spirometry.Display;
using SpiroConnectPcSoftware.ViewModels;
using SpiroConnectPcSoftware.ViewModels.Tests;
using LorveTor.WindowsForms.Printing;
using LorveTor.Common.DateFormatting;
using SpiroConnect.Results;
using SpiroConnect.Common.Settings;

namespace SpiroConnectPcSoftware.Printing
{
    public class RelaxedTestSummaryPrintTableBuilder
    {
        public static PrintTable Build(SpirometryExamination exam, IResourceProvider rp, IDisplayMeasurementCompiler displayMeasurementCompiler, SpiroConnectSettings settings, int maxWidth)
        {
            // The VC column takes the width left after subtracting fixed amounts that total 1475;
            // for example, a maxWidth of 2000 gives 525.
            int columnWidthVC = maxWidth - 270 - 225
                - 550 - 150
                - 280;
            PrintTable table = new PrintTable();
            // The stage column is styled like a row header, with the label font and greyscaled
            // header colours, and its cell is added before the column loop.
            table.Columns.Add(new PrintTable.Column(TestSummaryTableColumns.Column_Stage, "", 270,
                    StringAlignment.Near, StringAlignment.Near,
                    false,
                    CustomPrintDocument.fontLabel, CustomPrintDocument.GreyScaleConverter(table.ColourHeaderBackground, false), CustomPrintDocument.GreyScaleConverter(table.ColourHeaderText, false)));
            table.Columns.Add(new PrintTable.Column(TestSummaryTableColumns.Column_VC, rp.GetString("ParamVc"), columnWidthVC, StringAlignment.Center, StringAlignment.Center)); // max width
            table.Columns.Add(new PrintTable.Column(TestSummaryTableColumns.Column_Var, rp.GetString("Variability_lower"), 550, StringAlignment.Center, StringAlignment.Center));
            table.Columns.Add(new PrintTable.Column(TestSummaryTableColumns.Column_Time, rp.GetString("Time"), 150, StringAlignment.Center, StringAlignment.Center));
            table.Columns.Add(new PrintTable.Column(TestSummaryTableColumns.Column_Date, rp.GetString("Date"), 280, StringAlignment.Center, StringAlignment.Center));

            // The best relaxed trial is always chosen by VC, not by any criteria from the
            // settings.
            RelaxedBestTestCalculator bestRelaxedCalc = new RelaxedBestTestCalculator(exam, RelaxedBestCriteria.Vc);

            // Only stages 0 to 2 are visited, so relaxed trials at higher stages are never
            // printed. Rows are grouped by ascending stage and keep the order of exam.GetTests
            // within each stage.
            for (ushort stage = 0; stage <= 2; stage++)
            {
                ITest best = bestRelaxedCalc.GetBestTest(stage, TestType.RelaxedSpirometry);
                foreach (ITest test in exam.GetTests(TestType.RelaxedSpirometry))
                {
                    Test t = (Test)test;
                    if (t.Stage == stage)
                    {
                        // Every relaxed test is cast to Test and then SpirometryTest, so a test of
                        // another type throws InvalidCastException.
                        PrintTable.Row row = BuildRelaxedSummaryRow((SpirometryTest)t, (SpirometryTest)best, table,
                            exam, rp, displayMeasurementCompiler, settings);
                        table.Rows.Add(row);
                    }
                }
            }

            table.Title = rp.GetString("RelaxedTestsSummary");

            return table;
        }

        /// <summary>
        /// The relaxed variant of the forced row builder. It uses the best trial passed in rather
        /// than recalculating it, and it has no quality column or colouring.
        /// </summary>
        protected static PrintTable.Row BuildRelaxedSummaryRow(SpirometryTest relaxedTest, SpirometryTest bestRelaxedTest, PrintTable table,
            SpirometryExamination exam, IResourceProvider rp, IDisplayMeasurementCompiler displayMeasurementCompiler,
            SpiroConnectSettings settings)
        {
            // We'll use compiled measurements for this so we have the variability values already calculated
            // The availability of strings in DisplayMeasurement{} makes it much more convenient to use here
            var displayMeasurements = displayMeasurementCompiler.Compile(relaxedTest as SpirometryRelaxedTest,
                null, bestRelaxedTest as SpirometryRelaxedTest, null, exam.Patient);

            ParameterFormatter formatter = new ParameterFormatter(rp, settings.DisplaySettings.FlowUnits, settings.SpirometrySettings.MvvFactor);
            TestFormatter testFormatter = new TestFormatter(rp);
            PrintTable.Row row = new PrintTable.Row(false, false, null);
            // The individual-best flag is always passed as false for relaxed trials.
            row.Cells.Add(new PrintTable.Cell(testFormatter.GetTestStageString((int)relaxedTest.Stage, (uint)(int)relaxedTest.IsBest != 0, relaxedTest.IsUserBest, false)));

            foreach (PrintTable.Column col in table.Columns)
            {
                switch (col.ID)
                {
                    case TestSummaryTableColumns.Column_Stage:
                        // Column is included for alignment purposes in the table, but is not data
                        break;

                    case TestSummaryTableColumns.Column_Date:
                        {
                            // The date uses the configured format and separator, while the time
                            // cell uses the current culture's short time pattern.
                            DateTimeFormatter dateHelper = new DateTimeFormatter(settings.DisplaySettings.DateFormat, settings.DisplaySettings.DateSeparator);
                            row.Cells.Add(new PrintTable.Cell(dateHelper.GetShortDateString(relaxedTest.DateTime)));
                        }
                        break;

                    case TestSummaryTableColumns.Column_Time:
                        row.Cells.Add(new PrintTable.Cell(relaxedTest.DateTime.ToShortTimeString()));
                        break;

                    case TestSummaryTableColumns.Column_VC:
                        {
                            IMeasurement measurementVC = relaxedTest.GetMeasurement(SpirometryParameter.Vc);
                            row.Cells.Add(new PrintTable.Cell($"{formatter.GetFormattedValueWithUnits(SpirometryParameter.Vc, measurementVC.Value)}"));
                        }
                        break;
                    case TestSummaryTableColumns.Column_Var:
                        var vsg = new VariabilitySummaryGenerator(rp, settings);
                        var vsText = vsg.GenerateForPrint(relaxedTest, displayMeasurements);
                        // The variability text is added with the column's default font and colour,
                        // unlike the small font used in the forced table.
                        row.Cells.Add(new PrintTable.Cell(vsText));
                        break;
                }
            }

            return row;
        }
    }
}
