/*
 * Builds the printed table of best spirometry results for one examination. Build asks
 * BestTestCompiler for the best forced and relaxed test of each stage, keyed 0, 1 and 2 for
 * baseline and two post stages. It then chooses the columns from the test type, from whether a
 * stage 2 forced test exists and from the percentile and ShowBdrColumn settings, and turns each
 * enabled parameter's display measurements into a row. BuildSpiroIndiceRow fills cells by walking
 * the columns already on the table, so all columns must be added before any rows. BuildTextRow
 * makes the closing one-column note row used for forced tables.
 */
using System.Collections.Generic;
using System.Drawing;
using SpiroConnect.Results;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using SpiroConnect.Common.Settings;
using LorveTor.Common;
using LorveTor.WindowsForms.Printing;
using System.Linq;

namespace SpiroConnectPcSoftware.Printing
{
    public class BestResultsPrintTableBuilder
    {
        /// <summary>
        /// An empty table, with no columns, rows or title, comes back when exam is null, when a
        /// relaxed table is asked for but no stage's relaxed test has a positive Vc, or when
        /// testType is neither of the two handled types.
        /// </summary>
        public static PrintTable Build(TestType testType, SpirometryExamination exam, SpiroConnectSettings settings, IDisplayMeasurementCompiler displayMeasurementCompiler, IResourceProvider rp)
        {
            // This is set only when a best forced stage 2 test exists. It then drops the
            // percentile and ShowBdrColumn columns and adds the stage 2 columns. Because it is
            // taken from the forced tests, it shapes relaxed tables too.
            bool bronchialChallengeAttempted = false;

            PrintTable table = new PrintTable();

            if (exam != null)
            {
                BestTestCompiler bestTestCompiler = new BestTestCompiler(settings);
                Dictionary<int, SpirometryForcedTest> bestForcedTest = bestTestCompiler.CompileBestForcedTests(exam);
                // Stages with no best test are absent from the dictionary, so each lookup falls
                // back to null; later code turns a null stage into empty cells.
                SpirometryForcedTest pre = bestForcedTest.ContainsKey(0) ? bestForcedTest[0] : null;
                SpirometryForcedTest post1 = bestForcedTest.ContainsKey(1) ? bestForcedTest[1] : null;
                SpirometryForcedTest post2 = bestForcedTest.ContainsKey(2) ? bestForcedTest[2] : null;

                if (post2 != null)
                    bronchialChallengeAttempted = true;

                Dictionary<int, SpirometryRelaxedTest> bestRelaxedTest = bestTestCompiler.CompileBestRelaxedTests(exam);
                SpirometryRelaxedTest preRelaxed = bestRelaxedTest.ContainsKey(0) ? bestRelaxedTest[0] : null;
                SpirometryRelaxedTest post1Relaxed = bestRelaxedTest.ContainsKey(1) ? bestRelaxedTest[1] : null;
                SpirometryRelaxedTest post2Relaxed = bestRelaxedTest.ContainsKey(2) ? bestRelaxedTest[2] : null;

                // A relaxed table is shown if any stage's best relaxed test has a Vc measurement
                // above zero. For example, pre Vc 0 and post1 Vc 3.1 still sets this true. The
                // three checks reuse vitalCap and never clear the flag once it is set.
                bool displayVEParams = false;
                var vitalCap = preRelaxed?.GetMeasurement(SpirometryParameter.Vc);
                if (vitalCap != null && vitalCap.Value > 0) displayVEParams = true;

                vitalCap = post1Relaxed?.GetMeasurement(SpirometryParameter.Vc);
                if (vitalCap != null && vitalCap.Value > 0) displayVEParams = true;

                vitalCap = post2Relaxed?.GetMeasurement(SpirometryParameter.Vc);
                if (vitalCap != null && vitalCap.Value > 0) displayVEParams = true;

                if (testType == TestType.ForcedSpirometry || (testType == TestType.RelaxedSpirometry && displayVEParams))
                {
                    // The label column carries ID 0, which BuildSpiroIndiceRow has no case for;
                    // the row's first cell is added separately, which keeps cell and column counts
                    // equal. Only this column passes the title font and transparent colours
                    // explicitly.
                    table.Columns.Add(new PrintTable.Column(BestResultTableColumns.ColumnResultIndice, rp.GetString("Param"), 208, StringAlignment.Near, StringAlignment.Near, true, CustomPrintDocument.fontTableTitle, Color.Transparent, Color.Transparent));
                    table.Columns.Add(new PrintTable.Column(BestResultTableColumns.ColumnResultBase, rp.GetString("Base"), 130, StringAlignment.Center, StringAlignment.Center));
                    table.Columns.Add(new PrintTable.Column(BestResultTableColumns.ColumnResultBaseRatio, rp.GetString("PercentPred"), 114, StringAlignment.Center, StringAlignment.Center));
                    table.Columns.Add(new PrintTable.Column(BestResultTableColumns.Column_ResultBaseZscore, rp.GetString("zScore"), 114, StringAlignment.Center, StringAlignment.Center));
                    // Percentile columns appear only when the setting asks for them and no stage 2
                    // forced test exists; the same rule applies to the post1 percentile and
                    // ShowBdrColumn columns below.
                    if (!bronchialChallengeAttempted && settings.SpirometrySettings.ShowPercentileColumn)
                        table.Columns.Add(new PrintTable.Column(BestResultTableColumns.Column_ResultBasePercentile, rp.GetString("Percentile"), 114, StringAlignment.Center, StringAlignment.Center));

                    table.Columns.Add(new PrintTable.Column(BestResultTableColumns.ColumnResultPost1, string.Format(rp.GetString("PostBd") + "1", 1), 150, StringAlignment.Center, StringAlignment.Center));
                    table.Columns.Add(new PrintTable.Column(BestResultTableColumns.ColumnResultPost1Ratio, rp.GetString("PercentPred"), 114, StringAlignment.Center, StringAlignment.Center));
                    table.Columns.Add(new PrintTable.Column(BestResultTableColumns.Column_ResultPost1Zscore, rp.GetString("zScore"), 114, StringAlignment.Center, StringAlignment.Center));
                    if (!bronchialChallengeAttempted && settings.SpirometrySettings.ShowPercentileColumn)
                        table.Columns.Add(new PrintTable.Column(BestResultTableColumns.Column_ResultPost1Percentile, rp.GetString("Percentile"), 114, StringAlignment.Center, StringAlignment.Center));

                    // This single column shows both the percent change and the Ml change text;
                    // BuildSpiroIndiceRow joins the two.
                    table.Columns.Add(new PrintTable.Column(BestResultTableColumns.ColumnResultPost1Chg, rp.GetString("PercentChangeForReport"), 231, StringAlignment.Center, StringAlignment.Center));
                    if (!bronchialChallengeAttempted && settings.SpirometrySettings.ShowBdrColumn)
                        table.Columns.Add(new PrintTable.Column(BestResultTableColumns.ColumnResultPost1ChgDivPred, rp.GetString("PercentChgDivNormalReport"), 180, StringAlignment.Center, StringAlignment.Center));

                    // Stage 2 columns go in this order, with change before z-score, and row cells
                    // follow the same order because they are generated by walking the columns.
                    if (bronchialChallengeAttempted)
                    {
                        table.Columns.Add(new PrintTable.Column(BestResultTableColumns.ColumnResultPost2, string.Format(rp.GetString("PostBd") + "2", 1), 150, StringAlignment.Center, StringAlignment.Center));
                        table.Columns.Add(new PrintTable.Column(BestResultTableColumns.ColumnResultPost2Ratio, rp.GetString("PercentPred"), 114, StringAlignment.Center, StringAlignment.Center));
                        table.Columns.Add(new PrintTable.Column(BestResultTableColumns.ColumnResultPost2Chg, rp.GetString("PercentChangeForReport"), 231, StringAlignment.Center, StringAlignment.Center));
                        table.Columns.Add(new PrintTable.Column(BestResultTableColumns.Column_ResultPost2Zscore, rp.GetString("zScore"), 114, StringAlignment.Center, StringAlignment.Center));
                    }

                    // The normal, LLN and SD columns always come last, and their values come from
                    // the baseline measurement only.
                    table.Columns.Add(new PrintTable.Column(BestResultTableColumns.ColumnResultPred, rp.GetString("Normal"), 150, StringAlignment.Center, StringAlignment.Center));
                    table.Columns.Add(new PrintTable.Column(BestResultTableColumns.ColumnResultPredLln, rp.GetString("NormalLln"), 150, StringAlignment.Center, StringAlignment.Center));
                    table.Columns.Add(new PrintTable.Column(BestResultTableColumns.ColumnResultStDev, rp.GetString("stDev"), 102, StringAlignment.Center, StringAlignment.Center));

                    // Forced rows compare each post stage against the baseline forced test and
                    // pass each stage's relaxed test as well.
                    if (testType == TestType.ForcedSpirometry)
                    {
                        // Across the three stages only the first, third, fourth and sixth
                        // arguments change. The second forced test and fifth relaxed test stay at
                        // the baseline, and the patient is passed unchanged.
                        IList<DisplayMeasurement> strPreMeasurements = displayMeasurementCompiler.Compile(pre, pre, pre, pre, preRelaxed, preRelaxed, exam.Patient, null);
                        IList<DisplayMeasurement> strPost1Measurements = displayMeasurementCompiler.Compile(post1, pre, post1, post1, preRelaxed, post1Relaxed, exam.Patient, null);
                        IList<DisplayMeasurement> strPost2Measurements = displayMeasurementCompiler.Compile(post2, pre, post2, post2, preRelaxed, post2Relaxed, exam.Patient, null);

                        // Parameters are visited in DisplayIndex order, so rows print in that
                        // order whatever the order of the settings dictionary.
                        foreach (var displayParam in (from o in settings.SpirometrySettings.DisplayParameters orderby ParameterProperties.GetInfo(o.Key).DisplayIndex select o))
                        {
                            // Pef gets a row whenever any stage has a Pef measurement, even if its
                            // display setting is false. Other parameters need their setting true
                            // and a forced parameter type.
                            if ((displayParam.Value && ParameterProperties.GetInfo(displayParam.Key).TestType == ParameterType.Forced) || displayParam.Key == SpirometryParameter.Pef)
                            {
                                DisplayMeasurement preResult = strPreMeasurements.FirstOrDefault(o => o.Parameter == displayParam.Key);
                                DisplayMeasurement post1Result = strPost1Measurements.FirstOrDefault(o => o.Parameter == displayParam.Key);
                                DisplayMeasurement post2Result = strPost2Measurements.FirstOrDefault(o => o.Parameter == displayParam.Key);

                                // A parameter is skipped only when no stage has a measurement for
                                // it; a stage that lacks one just gets empty cells.
                                if (preResult != null || post1Result != null || post2Result != null)
                                {
                                    // The label is the resource string named "Param" plus the
                                    // parameter's name, e.g. Pef looks up ParamPef.
                                    var spiroIndiceRow = BuildSpiroIndiceRow(rp.GetString("Param" + displayParam.Key), preResult, post1Result, table, post2Result);
                                    table.Rows.Add(spiroIndiceRow);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Relaxed measurements use the six-argument Compile, again with the
                        // baseline relaxed test in second position for every stage.
                        IList<DisplayMeasurement> vePreMeasurements = displayMeasurementCompiler.Compile(preRelaxed, preRelaxed, preRelaxed, preRelaxed, exam.Patient, null);
                        IList<DisplayMeasurement> vePostMeasurements = displayMeasurementCompiler.Compile(post1Relaxed, preRelaxed, post1Relaxed, post1Relaxed, exam.Patient, null);
                        IList<DisplayMeasurement> vePost2Measurements = displayMeasurementCompiler.Compile(post2Relaxed, preRelaxed, post2Relaxed, post2Relaxed, exam.Patient, null);

                        foreach (var displayParam in (from o in settings.SpirometrySettings.DisplayParameters orderby ParameterProperties.GetInfo(o.Key).DisplayIndex select o))
                        {
                            // Unlike the forced branch, Pef has no exception here: only enabled
                            // relaxed-type parameters get rows.
                            if (displayParam.Value && ParameterProperties.GetInfo(displayParam.Key).TestType == ParameterType.Relaxed)
                            {
                                DisplayMeasurement preResult = vePreMeasurements.FirstOrDefault(o => o.Parameter == displayParam.Key);
                                DisplayMeasurement postResult = vePostMeasurements.FirstOrDefault(o => o.Parameter == displayParam.Key);
                                DisplayMeasurement post2Result = vePost2Measurements.FirstOrDefault(o => o.Parameter == displayParam.Key);
                                string paramName = rp.GetString("Param" + displayParam.Key);

                                if (preResult != null || postResult != null || post2Result != null)
                                {
                                    var spiroIndiceRow = BuildSpiroIndiceRow(paramName, preResult, postResult, table, post2Result);
                                    table.Rows.Add(spiroIndiceRow);
                                }
                            }
                        }
                    }

                    if (testType == TestType.ForcedSpirometry)
                    {
                        // The footnote uses the same DodgerBlue as below-limit cells. It is added
                        // after all parameter rows, so it prints last; relaxed tables get no
                        // footnote.
                        PrintTable.Row row = BuildTextRow(rp.GetString("PurpleBelowLLNexplain"), table, Color.DodgerBlue);
                        table.Rows.Add(row);

                        table.Title = rp.GetString("BestForcedTestResults");
                    }
                    else
                    {
                        table.Title = rp.GetString("BestRelaxedTestResults");
                    }
                }
            }

            return table;
        }

        /// <summary>
        /// Adds the label cell, then one cell per table column in column order, so every row lines
        /// up with whatever columns Build chose. Each column ID picks which stage measurement
        /// (base, post or post2) and which field to show, and a null measurement yields an empty
        /// string.
        /// </summary>
        protected static PrintTable.Row BuildSpiroIndiceRow(string paramName, DisplayMeasurement baseDisplayMeasurement, DisplayMeasurement postDisplayMeasurement, PrintTable table, DisplayMeasurement postDisplayMeasurement2 = null)
        {
            // The cast tells the compiler which constructor overload receives the null.
            PrintTable.Row row = new PrintTable.Row((string[])null);
            row.Cells.Add(new PrintTable.Cell(paramName));

            // Columns with no case, such as ID 0, add no cell, which is why the label is added
            // before the loop.
            foreach (PrintTable.Column column in table.Columns)
            {
                int cid = column.ID;

                switch (cid)
                {
                    case BestResultTableColumns.ColumnResultBase:
                        // Value cells turn DodgerBlue when that stage's measurement is flagged
                        // below its lower limit. They stay black otherwise, including when the
                        // measurement is null.
                        Color baseCellColor = baseDisplayMeasurement != null && baseDisplayMeasurement.IsValueBelowLowerLimit ? Color.DodgerBlue : Color.Black;
                        row.Cells.Add(new PrintTable.Cell(baseDisplayMeasurement == null ? "" : baseDisplayMeasurement.Value, null, baseCellColor));
                        break;
                    case BestResultTableColumns.ColumnResultBaseRatio:
                        row.Cells.Add(new PrintTable.Cell(baseDisplayMeasurement == null ? "" : baseDisplayMeasurement.PercentOfNormal));
                        break;
                    case BestResultTableColumns.Column_ResultBaseZscore:
                        row.Cells.Add(new PrintTable.Cell(baseDisplayMeasurement == null ? "" : baseDisplayMeasurement.ZScore));
                        break;
                    case BestResultTableColumns.Column_ResultBasePercentile:
                        row.Cells.Add(new PrintTable.Cell(baseDisplayMeasurement == null ? "" : baseDisplayMeasurement.Percentile));
                        break;
                    case BestResultTableColumns.ColumnResultPost1:
                        Color post1CellColor = postDisplayMeasurement != null && postDisplayMeasurement.IsValueBelowLowerLimit ? Color.DodgerBlue : Color.Black;
                        row.Cells.Add(new PrintTable.Cell(postDisplayMeasurement == null ? "" : postDisplayMeasurement.Value, null, post1CellColor));
                        break;
                    case BestResultTableColumns.ColumnResultPost1Ratio:
                        row.Cells.Add(new PrintTable.Cell(postDisplayMeasurement == null ? "" : postDisplayMeasurement.PercentOfNormal));
                        break;
                    case BestResultTableColumns.Column_ResultPost1Zscore:
                        row.Cells.Add(new PrintTable.Cell(postDisplayMeasurement == null ? "" : postDisplayMeasurement.ZScore));
                        break;
                    case BestResultTableColumns.Column_ResultPost1Percentile:
                        row.Cells.Add(new PrintTable.Cell(postDisplayMeasurement == null ? "" : postDisplayMeasurement.Percentile));
                        break;
                    case BestResultTableColumns.ColumnResultPost1Chg:
                        // Percent and Ml change are joined as "percent (ml)", e.g. "12" and "250"
                        // give "12 (250)". A null post measurement makes mlChange "-", so only the
                        // empty percent text is shown; an Ml text of "-" from the measurement also
                        // drops the parentheses.
                        string postChange = (postDisplayMeasurement == null) ? "" : postDisplayMeasurement.PercentChangeFromBaseStageBest;
                        string mlChange = (postDisplayMeasurement == null) ? "-" : postDisplayMeasurement.MlChangeFromBaseStageBest;
                        string bdChange = (mlChange != "-") ? postChange + " (" + mlChange + ")" : postChange;
                        row.Cells.Add(new PrintTable.Cell(bdChange));
                        break;
                    case BestResultTableColumns.ColumnResultPost1ChgDivPred:
                        string bdDivNormal = (postDisplayMeasurement == null) ? "" : postDisplayMeasurement.PercentChangeDivNormal;
                        row.Cells.Add(new PrintTable.Cell(bdDivNormal));
                        break;
                    case BestResultTableColumns.ColumnResultPost2:
                        Color post2CellColor = postDisplayMeasurement2 != null && postDisplayMeasurement2.IsValueBelowLowerLimit ? Color.DodgerBlue : Color.Black;
                        row.Cells.Add(new PrintTable.Cell(postDisplayMeasurement2 == null ? "" : postDisplayMeasurement2.Value, null, post2CellColor));
                        break;
                    case BestResultTableColumns.ColumnResultPost2Ratio:
                        row.Cells.Add(new PrintTable.Cell(postDisplayMeasurement2 == null ? "" : postDisplayMeasurement2.PercentOfNormal));
                        break;
                    case BestResultTableColumns.Column_ResultPost2Zscore:
                        row.Cells.Add(new PrintTable.Cell(postDisplayMeasurement2 == null ? "" : postDisplayMeasurement2.ZScore));
                        break;
                    case BestResultTableColumns.ColumnResultPost2Chg:
                        // Here a null stage 2 measurement gives an empty Ml text rather than "-",
                        // so the Length check is what drops the parentheses in that case. Either
                        // an empty or a "-" Ml text leaves the percent alone.
                        string post2Change = postDisplayMeasurement2 == null ? "" : postDisplayMeasurement2.PercentChangeFromBaseStageBest;
                        string ml2Change = (postDisplayMeasurement2 == null) ? "" : postDisplayMeasurement2.MlChangeFromBaseStageBest;
                        string bd2Change = (ml2Change != "-" && ml2Change.Length > 0) ? post2Change + " (" + ml2Change + ")" : post2Change;
                        row.Cells.Add(new PrintTable.Cell(bd2Change));
                        break;
                    case BestResultTableColumns.ColumnResultPred:
                        row.Cells.Add(new PrintTable.Cell(baseDisplayMeasurement == null ? "" : baseDisplayMeasurement.NormalValue));
                        break;
                    case BestResultTableColumns.ColumnResultPredLln:
                        // The LLN cell shows only the baseline lower limit, but it turns
                        // DodgerBlue if any of the three stages is below its limit; each later
                        // check runs only while the colour is still black. If base is null the
                        // cell is empty, yet it can still be blue.
                        Color lowerLimitColor = baseDisplayMeasurement != null && baseDisplayMeasurement.IsValueBelowLowerLimit ? Color.DodgerBlue : Color.Black;
                        if (lowerLimitColor == Color.Black)
                        {
                            lowerLimitColor = postDisplayMeasurement != null && postDisplayMeasurement.IsValueBelowLowerLimit ? Color.DodgerBlue : Color.Black;
                        }
                        if (lowerLimitColor == Color.Black)
                        {
                            lowerLimitColor = postDisplayMeasurement2 != null && postDisplayMeasurement2.IsValueBelowLowerLimit ? Color.DodgerBlue : Color.Black;
                        }

                        row.Cells.Add(new PrintTable.Cell(baseDisplayMeasurement == null ? "" : baseDisplayMeasurement.LowerLimit, null, lowerLimitColor));
                        break;
                    case BestResultTableColumns.ColumnResultStDev:
                        row.Cells.Add(new PrintTable.Cell(baseDisplayMeasurement == null ? "" : baseDisplayMeasurement.SDvalue));
                        break;
                }
            }

            return row;
        }

        /// <summary>
        /// Builds a row whose single cell holds free text in the given colour and the normal font.
        /// The row is marked OneColumnRow and not bold, and the cell sets its own centre alignment
        /// with UseColAlignment turned off.
        /// </summary>
        protected static PrintTable.Row BuildTextRow(string text, PrintTable table, Color colour)
        {
            PrintTable.Row row = new PrintTable.Row((string[])null);
            PrintTable.Cell cell1 = new PrintTable.Cell(text);
            cell1.ColourText = colour;
            cell1.Align = StringAlignment.Center;
            cell1.UseColAlignment = false;
            cell1.Font = CustomPrintDocument.fontNormal;
            row.Cells.Add(cell1);
            row.OneColumnRow = true;
            row.Bold = false;
            return row;
        }
    }
}
