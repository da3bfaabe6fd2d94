/*
 * Builds a print table that summarises every test of a spirometry examination, one block of rows
 * per test. Build sets up the columns once, from the settings, and then walks exam.Tests in order.
 * For each test it adds a blank separator row (from the second test on), a title and timestamp
 * row, and a header row. It then adds one data row per displayed parameter, made by
 * BuildSpiroIndiceRow. That method fills cells by matching each column's ID against the column
 * constants, so the columns Build adds decide which cells appear.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Display;
using LorveTor.Common;
using LorveTor.WindowsForms.Printing;
using SpiroConnect.Common.Settings;
using SpiroConnect.Results;
using SpiroConnectPcSoftware.ViewModels.Tests;

namespace SpiroConnectPcSoftware.Printing
{
    public class AllResultsPrintTableBuilder
    {
        /// <summary>
        /// These are column IDs, not positions. Each column's position is its order in
        /// table.Columns, while BuildSpiroIndiceRow switches on the ID. For example, with the
        /// percentile column hidden, UPPERNORMAL_COLUMN (17) is the fifth column. IDs 10, 14 and 16
        /// have no constant here.
        /// </summary>
        private const int PARAMETER_COLUMN = 0;
        private const int BASE_VALUE_COLUMN = 1;
        private const int BASE_PERCENTPRED_COLUMN = 2;
        private const int BASE_ZSCORE_COLUMN = 3;
        private const int BASE_PERCENTILE_COLUMN = 4;
        private const int POST1_VALUE_COLUMN = 5;
        private const int POST1_PERCENTPRED_COLUMN = 6;
        private const int POST1_ZSCORE_COLUMN = 7;
        private const int POST1_PERCENTILE_COLUMN = 8;
        private const int POST1_PERCENTCHANGE_COLUMN = 9;
        private const int POST2_VALUE_COLUMN = 11;
        private const int POST2_PERCENTPRED_COLUMN = 12;
        private const int POST2_ZSCORE_COLUMN = 13;
        private const int POST2_PERCENTCHANGE_COLUMN = 15;
        private const int UPPERNORMAL_COLUMN = 17;
        private const int LOWERLIMITNORMAL_COLUMN = 18;
        private const int SD_COLUMN = 19;
        /// <summary>
        /// Returns an empty PrintTable with no columns and no title when exam is null. The testType
        /// argument is not read. Every test in exam.Tests is cast to SpirometryTest.
        /// </summary>
        public static PrintTable Build(TestType testType, SpirometryExamination exam, SpiroConnectSettings settings, IDisplayMeasurementCompiler displayMeasurementCompiler, IResourceProvider rp)
        {
            PrintTable table = new PrintTable();
            if (exam != null)
            {
                // Counts tests from 1 in the order exam.Tests yields them. It is used in the title
                // row and to skip the separator before the first block.
                int testOrder = 1;
                // The parameter column uses the table-title font and transparent colours, unlike
                // the data columns, which use the defaults of the shorter constructor.
                table.Columns.Add(new PrintTable.Column(
                    PARAMETER_COLUMN, rp.GetString("Param"), 208, StringAlignment.Near, StringAlignment.Near, false, CustomPrintDocument.fontTableTitle, Color.Transparent, Color.Transparent));
                table.Columns.Add(new PrintTable.Column(
                    BASE_VALUE_COLUMN, rp.GetString("Value"), 130,
                    StringAlignment.Center, StringAlignment.Center, false));
                table.Columns.Add(new PrintTable.Column(
                    BASE_PERCENTPRED_COLUMN, rp.GetString("PercentPred"), 114,
                    StringAlignment.Center, StringAlignment.Center, false));
                table.Columns.Add(new PrintTable.Column(
                    BASE_ZSCORE_COLUMN, rp.GetString("zScore"), 114,
                    StringAlignment.Center, StringAlignment.Center, false));
                // The percentile column is optional, and the per-test header row below includes
                // the Percentile label only when the column is shown.
                if (settings.SpirometrySettings.ShowPercentileColumn)
                {
                    table.Columns.Add(new PrintTable.Column(
                        BASE_PERCENTILE_COLUMN, rp.GetString("Percentile"), 114,
                        StringAlignment.Center, StringAlignment.Center, false));
                }

                // The normal, LLN and SD columns are always added, whatever the percentile
                // setting. Build never adds post-stage columns, so rows it builds only get base,
                // normal, LLN and SD cells.
                table.Columns.Add(new PrintTable.Column(
                    UPPERNORMAL_COLUMN, rp.GetString("Normal"), 150,
                    StringAlignment.Center, StringAlignment.Center, false));
                table.Columns.Add(new PrintTable.Column(
                    LOWERLIMITNORMAL_COLUMN, rp.GetString("NormalLln"), 150,
                    StringAlignment.Center, StringAlignment.Center, false));
                table.Columns.Add(new PrintTable.Column(
                    SD_COLUMN, rp.GetString("stDev"), 102,
                    StringAlignment.Center, StringAlignment.Center, false));

                foreach (ITest t in exam.Tests)
                {
                    SpirometryTest spirometryTest = (SpirometryTest)t;

                    // Empty row as separator - check if it is not the first row
                    if (testOrder > 1)
                    {
                        table.Rows.Add(new PrintTable.Row(new string[] { "" }));
                    }

                    // The title is the stage resource text followed by the stage number (for post
                    // stages) and the test order. For example, a Post2 test that is third in the
                    // list gets the PostBd resource followed by "2_3". Any stage other than Post1
                    // or Post2 keeps the Base title.
                    string title = rp.GetString("Base") + "_" + testOrder;
                    if (spirometryTest.Stage == (int)TestStage.Post1)
                    {
                        title = rp.GetString("PostBd") + "1_" + testOrder;
                    }
                    else if (spirometryTest.Stage == (int)TestStage.Post2)
                    {
                        title = rp.GetString("PostBd") + "2_" + testOrder;
                    }

                    // The timestamp uses a 24-hour year-month-day_hour-minute-second layout, with
                    // hyphens and an underscore rather than colons or spaces.
                    string timestamp = spirometryTest.DateTime.ToString("yyyy-MM-dd_HH-mm-ss");

                    table.Rows.Add(new PrintTable.Row(new string[] { title, timestamp }));
                    // The header row is repeated for every test block, so each block can be read
                    // on its own. Its labels must stay in the same order as the columns added
                    // above.
                    table.Rows.Add(new PrintTable.Row(settings.SpirometrySettings.ShowPercentileColumn
                        ? new string[] { rp.GetString("Param"), rp.GetString("Value"), rp.GetString("PercentPred"), rp.GetString("zScore"), rp.GetString("Percentile"), rp.GetString("Normal"), rp.GetString("NormalLln"), rp.GetString("stDev") }
                        : new string[] { rp.GetString("Param"), rp.GetString("Value"), rp.GetString("PercentPred"), rp.GetString("zScore"), rp.GetString("Normal"), rp.GetString("NormalLln"), rp.GetString("stDev") }));

                    if (spirometryTest.Type == TestType.ForcedSpirometry)
                    {
                        // The forced test is passed in all three test arguments, and the remaining
                        // three arguments are null. Only the base measurement from this list is
                        // printed.
                        IList<DisplayMeasurement> baseDisplayMeasurements = displayMeasurementCompiler.Compile((SpirometryForcedTest)spirometryTest, (SpirometryForcedTest)spirometryTest, (SpirometryForcedTest)spirometryTest, null, null, null, exam.Patient);
                        // Parameters are visited by their DisplayIndex, not by the dictionary's
                        // order, so rows follow the configured display sequence. Parameters
                        // missing from DisplayParameters are never printed.
                        foreach (KeyValuePair<SpirometryParameter, Boolean> displayParam in settings.SpirometrySettings.DisplayParameters.OrderBy(o => ParameterProperties.GetInfo(o.Key).DisplayIndex))
                        {
                            // VC is printed whenever it is in the settings, even when switched
                            // off or not a forced parameter. All other parameters need to be
                            // enabled and forced.
                            if ((displayParam.Value && ParameterProperties.GetInfo(displayParam.Key).TestType == ParameterType.Forced) || displayParam.Key == SpirometryParameter.Vc)
                            {

                                DisplayMeasurement baseDisplayMeasurement = baseDisplayMeasurements.FirstOrDefault(o => o.Parameter == displayParam.Key);
                                if (baseDisplayMeasurement != null)
                                {
                                    // A parameter whose value or predicted value compiled to "-"
                                    // gets no row at all, rather than a row of dashes. A parameter
                                    // with no compiled measurement is skipped the same way.
                                    if (baseDisplayMeasurement.Value != "-" && baseDisplayMeasurement.NormalValue != "-")
                                    {
                                        PrintTable.Row dataRow = BuildSpiroIndiceRow(
                                            rp.GetString("Param" + displayParam.Key),
                                            baseDisplayMeasurement, null, table);
                                        table.Rows.Add(dataRow);
                                    }
                                }
                            }
                        }
                        // The increment has to come before continue; otherwise a forced test would
                        // not advance the order used in the next title. The continue also keeps a
                        // forced test out of the relaxed handling below.
                        testOrder++;
                        continue;
                    }

                    // Any test that is not forced is handled as a relaxed test and compiled with
                    // the five-argument overload. Again, only the base measurement is used.
                    IList<DisplayMeasurement> baseDisplayMeasurements2 = displayMeasurementCompiler.Compile((SpirometryRelaxedTest)spirometryTest, (SpirometryRelaxedTest)spirometryTest, (SpirometryRelaxedTest)spirometryTest, null, exam.Patient);
                    foreach (KeyValuePair<SpirometryParameter, Boolean> displayParam in settings.SpirometrySettings.DisplayParameters.OrderBy(o => ParameterProperties.GetInfo(o.Key).DisplayIndex))
                    {
                        // Unlike the forced branch, VC gets no exception here: only parameters
                        // that are enabled and of relaxed type are printed.
                        if (displayParam.Value && ParameterProperties.GetInfo(displayParam.Key).TestType == ParameterType.Relaxed)
                        {

                            DisplayMeasurement baseDisplayMeasurement = baseDisplayMeasurements2.FirstOrDefault(o => o.Parameter == displayParam.Key);
                            string paramName = rp.GetString("Param" + displayParam.Key);

                            if (baseDisplayMeasurement != null)
                            {
                                if (baseDisplayMeasurement.Value != "-" && baseDisplayMeasurement.NormalValue != "-")
                                {
                                    PrintTable.Row dataRow = BuildSpiroIndiceRow(paramName, baseDisplayMeasurement, null, table);
                                    table.Rows.Add(dataRow);
                                }
                            }
                        }
                    }
                    testOrder++;
                }
                // The title is set only after all rows are added, and only when an exam was given.
                table.Title = rp.GetString("AllTestsSummary");
            }
            return table;
        }

        /// <summary>
        /// Builds one data row whose cells follow table.Columns in order. The parameter name is
        /// added first as the cell for column 0. Because the switch has no case for
        /// PARAMETER_COLUMN, it gets no second cell, and the cell count stays equal to the column
        /// count as long as every other column ID has a case. Passing a null measurement gives
        /// empty cells for its stage.
        /// </summary>
        protected static PrintTable.Row BuildSpiroIndiceRow(string paramName, DisplayMeasurement baseDisplayMeasurement,
            DisplayMeasurement postDisplayMeasurement, PrintTable table, DisplayMeasurement postDisplayMeasurement2 = null)
        {
            PrintTable.Row row = new PrintTable.Row();

            PrintTable.Cell paramCell = new PrintTable.Cell(paramName);
            row.Cells.Add(paramCell);
            foreach (PrintTable.Column column in table.Columns)
            {
                int index = column.ID;
                switch (index)
                {
                    case BASE_VALUE_COLUMN:
                        {
                            // A value below the lower limit of normal is drawn in DodgerBlue;
                            // otherwise the value is black.
                            Color cellColor = (baseDisplayMeasurement != null && baseDisplayMeasurement.IsValueBelowLowerLimit ?
                            Color.DodgerBlue : Color.Black);
                            row.Cells.Add(new PrintTable.Cell((baseDisplayMeasurement == null ? "" : baseDisplayMeasurement.Value), null, cellColor));
                        }
                        break;
                    case BASE_PERCENTPRED_COLUMN:
                        row.Cells.Add(new PrintTable.Cell((baseDisplayMeasurement == null ? "" : baseDisplayMeasurement.PercentOfNormal)));
                        break;
                    case BASE_ZSCORE_COLUMN:
                        row.Cells.Add(new PrintTable.Cell((baseDisplayMeasurement == null ? "" : baseDisplayMeasurement.ZScore)));
                        break;
                    case BASE_PERCENTILE_COLUMN:
                        row.Cells.Add(new PrintTable.Cell((baseDisplayMeasurement == null ? "" : baseDisplayMeasurement.Percentile)));
                        break;
                    case POST1_VALUE_COLUMN:
                        {
                            Color cellColor = (postDisplayMeasurement != null && postDisplayMeasurement.IsValueBelowLowerLimit ?
                            Color.DodgerBlue : Color.Black);
                            row.Cells.Add(new PrintTable.Cell((postDisplayMeasurement == null ? "" : postDisplayMeasurement.Value), null, cellColor));
                        }
                        break;
                    case POST1_PERCENTPRED_COLUMN:
                        row.Cells.Add(new PrintTable.Cell((postDisplayMeasurement == null ? "" : postDisplayMeasurement.PercentOfNormal)));
                        break;
                    case POST1_ZSCORE_COLUMN:
                        row.Cells.Add(new PrintTable.Cell((postDisplayMeasurement == null ? "" : postDisplayMeasurement.ZScore)));
                        break;
                    case POST1_PERCENTILE_COLUMN:
                        row.Cells.Add(new PrintTable.Cell((postDisplayMeasurement == null ? "" : postDisplayMeasurement.Percentile)));
                        break;
                    case POST1_PERCENTCHANGE_COLUMN:
                        // The percentage change is followed by the millilitre change in brackets
                        // when one is given. For example, "12" and "250" give "12 (250)". With no
                        // post measurement, the ml part defaults to "-", so the cell is just the
                        // empty percentage.
                        string compareValue = (postDisplayMeasurement == null ? "" : postDisplayMeasurement.PercentChangeFromBaseStageBest);
                        string additionalValue = (postDisplayMeasurement == null ? "-" : postDisplayMeasurement.MlChangeFromBaseStageBest);
                        string value = (additionalValue != "-" ? compareValue + " (" + additionalValue + ")" : compareValue);
                        row.Cells.Add(new PrintTable.Cell(value));
                        break;

                    // This is column ID 10, which has no named constant. It holds the
                    // change-per-normal text for the first post stage.
                    case POST1_PERCENTCHANGE_COLUMN + 1:
                        string percentChangeDivNormal = (postDisplayMeasurement == null ? "" : postDisplayMeasurement.PercentChangeDivNormal);
                        row.Cells.Add(new PrintTable.Cell(percentChangeDivNormal));
                        break;
                    case POST2_VALUE_COLUMN:
                        {
                            Color cellColor = (postDisplayMeasurement2 != null && postDisplayMeasurement2.IsValueBelowLowerLimit ?
                            Color.DodgerBlue : Color.Black);
                            row.Cells.Add(new PrintTable.Cell((postDisplayMeasurement2 == null ? "" : postDisplayMeasurement2.Value), null, cellColor));
                        }
                        break;
                    case POST2_PERCENTPRED_COLUMN:
                        row.Cells.Add(new PrintTable.Cell((postDisplayMeasurement2 == null ? "" : postDisplayMeasurement2.PercentOfNormal)));
                        break;
                    case POST2_ZSCORE_COLUMN:
                        row.Cells.Add(new PrintTable.Cell((postDisplayMeasurement2 == null ? "" : postDisplayMeasurement2.ZScore)));
                        break;

                    case POST2_PERCENTCHANGE_COLUMN:
                        string compareValue2 = (postDisplayMeasurement2 == null ? "" : postDisplayMeasurement2.PercentChangeFromBaseStageBest);
                        string additionalValue2 = (postDisplayMeasurement2 == null ? "" : postDisplayMeasurement2.MlChangeFromBaseStageBest);
                        // Here a null post measurement gives an empty ml change, so the extra
                        // Length check keeps the brackets out. A "-" value also leaves only the
                        // percentage.
                        string value2 = (additionalValue2 != "-" && additionalValue2.Length > 0 ? compareValue2 + " (" + additionalValue2 + ")" : compareValue2);
                        row.Cells.Add(new PrintTable.Cell(value2));
                        break;

                    case UPPERNORMAL_COLUMN:
                        row.Cells.Add(new PrintTable.Cell((baseDisplayMeasurement == null ? "" : baseDisplayMeasurement.NormalValue)));
                        break;
                    case LOWERLIMITNORMAL_COLUMN:
                        {
                            // The LLN cell turns blue if the base, first post or second post value
                            // is below the lower limit. They are checked in that order, and the
                            // first match settles the colour. The LLN text itself always comes
                            // from the base measurement.
                            Color cellColor = (baseDisplayMeasurement != null && baseDisplayMeasurement.IsValueBelowLowerLimit ?
                            Color.DodgerBlue : Color.Black);
                            if (cellColor == Color.Black)
                            {
                                cellColor = (postDisplayMeasurement != null && postDisplayMeasurement.IsValueBelowLowerLimit ? Color.DodgerBlue : Color.Black);
                            }
                            if (cellColor == Color.Black)
                            {
                                cellColor = (postDisplayMeasurement2 != null && postDisplayMeasurement2.IsValueBelowLowerLimit ? Color.DodgerBlue : Color.Black);
                            }
                            row.Cells.Add(new PrintTable.Cell((baseDisplayMeasurement == null ? "" : baseDisplayMeasurement.LowerLimit), null, cellColor));
                        }
                        break;
                    case SD_COLUMN:
                        row.Cells.Add(new PrintTable.Cell((baseDisplayMeasurement == null ? "" : baseDisplayMeasurement.SDvalue)));
                        break;
                }
            }
            return row;
        }

        /// <summary>
        /// Builds a single-cell row that spans the whole width, with centred normal-font text in
        /// the given colour. The cell ignores its column's alignment. The table argument is not
        /// read.
        /// </summary>
        protected static PrintTable.Row BuildTextRow(string text, PrintTable table, Color colour)
        {
            PrintTable.Row row = new PrintTable.Row();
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
