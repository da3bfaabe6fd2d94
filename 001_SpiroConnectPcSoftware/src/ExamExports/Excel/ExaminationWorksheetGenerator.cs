/*
 * Writes one spirometry examination into an Excel worksheet as plain text rows. Generate calls
 * Build methods in a fixed order; each returns a ReportBlock of rows of cell strings, which
 * AddBlock writes from column 1 downward. All writes share the _rowIndex cursor, so the order of
 * AddBlock calls is the order of rows in the sheet. Some sections are included only if print
 * settings, the ATS 2019 flag, test types or the stages present call for them. Blank spacer blocks
 * separate the sections, and the sheet is renamed from the exam's timestamp last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Display;
using LorveTor.Business.Spirometry.Interpretations;
using LorveTor.Business.Spirometry.LungAge;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Business.Spirometry.Reproducibility;
using LorveTor.Business.Spirometry.Settings;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using LorveTor.Common.Files;
using LorveTor.WindowsForms.Printing;
using SpiroConnect.Common;
using SpiroConnect.Common.Settings;
using SpiroConnect.Results;
using SpiroConnectPcSoftware.Printing;
using SpiroConnectPcSoftware.ViewModels.Settings;
using Syncfusion.XlsIO;
using PrintTable = LorveTor.WindowsForms.Printing.PrintTable;

namespace SpiroConnectPcSoftware.ExamExports.Excel
{
    public class ExaminationWorksheetGenerator
    {
        private readonly IWorksheet _worksheet;
        private readonly SpiroConnectSettings _settings;
        private readonly INormalValueSet _normalValueSet;
        private readonly IResourceProvider _rp;
        private readonly DisplayMeasurementCompiler _displayMeasurementCompiler;
        /// <summary>
        /// One-based worksheet row that the next AddBlock row goes to; it only grows, so a second
        /// Generate call on the same instance would append below the first exam's rows.
        /// </summary>
        private int _rowIndex = 1;

        public ExaminationWorksheetGenerator(IWorksheet worksheet, SpiroConnectSettings settings, INormalValueSet normalValueSet, IResourceProvider rp)
        {
            _worksheet = worksheet;
            _settings = settings;
            _normalValueSet = normalValueSet;
            _rp = rp;

            var lungAgeCalculator = new LungAgeCalculator(_normalValueSet);
            // Built once, with the display flow units and MVV factor from settings, and shared by
            // the best-results and all-results tables.
            _displayMeasurementCompiler = new DisplayMeasurementCompiler(null, _settings.SpirometrySettings.AlwaysDisplayFevx, _rp, new ParameterFormatter(_rp, _settings.DisplaySettings.FlowUnits, _settings.SpirometrySettings.MvvFactor), lungAgeCalculator, _normalValueSet, _settings.SpirometrySettings, true);
        }

        public void Generate(SpirometryExamination exam)
        {
            AddBlock(BuildSoftwareAndVersion());
            AddBlock(ReportBlock.EmptyRow());
            AddBlock(BuildPatientDetails(exam.Patient, exam));
            AddBlock(ReportBlock.EmptyRow());
            AddBlock(BuildPredictedSet(exam));
            AddBlock(ReportBlock.EmptyRow());

            // Acceptance and variability sections each appear only when their print setting is on,
            // and each brings its own spacer row.
            if (_settings.SpirometryPrintSettings.ShowAcceptanceResult)
            {
                AddBlock(BuildAcceptanceResult(exam));
                AddBlock(ReportBlock.EmptyRow());
            }

            if (_settings.SpirometryPrintSettings.ShowVariability)
            {
                AddBlock(BuildVariability(exam));
                AddBlock(ReportBlock.EmptyRow());
            }

            AddBlock(BuildForcedBestBlowCriteria(exam));
            AddBlock(ReportBlock.EmptyRow());

            if (exam.isAts2019)
            {
                AddBlock(BuildExamGrade(exam));

            }
            // This spacer sits outside the ATS 2019 check, so an exam without it gets two blank
            // rows in a row after the best-blow criteria.
            AddBlock(ReportBlock.EmptyRow());

            // A best-results table is added for each test type the exam contains; with neither
            // forced nor relaxed tests, no best-results rows are written.
            if (exam.HasTestsOfType(TestType.ForcedSpirometry))
            {
                AddBlock(BuildBestTestResults(exam, TestType.ForcedSpirometry));
            }

            if (exam.HasTestsOfType(TestType.RelaxedSpirometry))
            {
                AddBlock(BuildBestTestResults(exam, TestType.RelaxedSpirometry));
            }

            if (_settings.SpirometryPrintSettings.ShowInterpretation)
            {
                AddBlock(BuildInterpretation(exam));
            }

            // Notes and their spacer row are skipped when the notes are null or empty.
            if (!string.IsNullOrEmpty(exam.ExamNotes))
            {
                AddBlock(ReportBlock.EmptyRow());
                AddBlock(BuildExaminationNotes(exam));
            }

            AddBlock(ReportBlock.EmptyRow());
            // Unlike the best-results tables, this table is added without a HasTestsOfType check
            // and only for forced tests.
            AddBlock(BuildAllTestResults(exam, TestType.ForcedSpirometry));

            // Name the sheet based on date and time
            var name = exam.DateTime.ToString("yyyy-MM-dd_HH-mm-ss");
            _worksheet.Name = name;
        }

        /// <summary>
        /// Builds one two-cell row: the label, then the localized name of the configured forced
        /// best-blow criterion. If any test is flagged IsUserBest, the localized UserBestUsed text
        /// follows after a space.
        /// </summary>
        private ReportBlock BuildForcedBestBlowCriteria(SpirometryExamination exam)
        {
            var settingsViewModel = new SpirometrySettingsViewModel(_settings.SpirometrySettings, _rp);
            string criteria = settingsViewModel.SelectedForcedBestCriteriaType.Value;

            if (exam.Tests.Any(t => t.IsUserBest))
            {
                criteria += " " + _rp.GetString("UserBestUsed");
            }

            return new ReportBlock(new List<ReportRow>
                {
                    new ReportRow(new List<string>
                        {
                            _rp.GetString("ForcedBestBlowCriteria"),
                            criteria
                        })
                });
        }

        /// <summary>
        /// Heading row, then one row for each of stages 0, 1 and 2 that has at least one forced
        /// test, showing that stage's FEV1 and FVC grades by index. Relaxed-only stages get no row.
        /// </summary>
        private ReportBlock BuildExamGrade(SpirometryExamination exam)
        {
            var block = new ReportBlock(new ReportRow(_rp.GetString("ExamGradeHeader")));

            if (exam.isAts2019)
            {
                var examGrades = new List<string>();
                if (exam.Tests.Any(t => t.Stage == 0 && t.Type == TestType.ForcedSpirometry))
                {
                    examGrades.Add($"{_rp.GetString("ParamFev1")}: {exam.Fev1Grade[0]}, {_rp.GetString("ParamFvc")}: {exam.FvcGrade[0]}");
                }
                if (exam.Tests.Any(t => t.Stage == 1 && t.Type == TestType.ForcedSpirometry))
                {
                    examGrades.Add($"{_rp.GetString("ParamFev1")}: {exam.Fev1Grade[1]}, {_rp.GetString("ParamFvc")}: {exam.FvcGrade[1]}");
                }
                if (exam.Tests.Any(t => t.Stage == 2 && t.Type == TestType.ForcedSpirometry))
                {
                    examGrades.Add($"{_rp.GetString("ParamFev1")}: {exam.Fev1Grade[2]}, {_rp.GetString("ParamFvc")}: {exam.FvcGrade[2]}");
                }

                // Labels come from a running counter, not the stage number. With forced tests only
                // at stages 0 and 2, the rows read Base and PostBd 1, and the second shows stage
                // 2's grades.
                int stageCnt = 0;
                foreach (string examGrade in examGrades)
                {
                    // Preface the exam grade message with the prefix of base, or PostBd #.
                    string stageInfo = "";
                    if (stageCnt == 0)
                    {
                        stageInfo = _rp.GetString("Base") + ": ";
                    }
                    else
                    {
                        stageInfo = _rp.GetString("PostBd") + " " + stageCnt + ": ";
                    }

                    string examGradeResult = stageInfo + examGrade;

                    // Add the exam grades
                    block.Rows.Add(new ReportRow(examGradeResult));
                    stageCnt++;
                }
            }

            return block;
        }

        /// <summary>
        /// Heading row, then each line of the notes as its own single-cell row.
        /// </summary>
        private ReportBlock BuildExaminationNotes(SpirometryExamination exam)
        {
            var row = new ReportBlock(new ReportRow(_rp.GetString("ExamNotes")));

            // Splitting only on '\n' means a '\r' from Windows line endings stays at the end of a
            // cell; empty lines are dropped, so blank lines between paragraphs do not appear.
            foreach (string rowText in exam.ExamNotes.Split('\n'))
            {
                if (!string.IsNullOrEmpty(rowText))
                {
                    row.Rows.Add(new ReportRow(rowText));
                }
            }

            return row;
        }

        private ReportBlock BuildVariability(SpirometryExamination exam)
        {
            string flowUnitString;
            // Lpm gets its own short label; any other flow unit gets the Lps label.
            if (_settings.DisplaySettings.FlowUnits == FlowUnit.Lpm)
            {
                flowUnitString = _rp.GetString("UnitsShortFormLpm");
            }
            else
            {
                flowUnitString = _rp.GetString("UnitsShortFormLps");
            }

            var cont = new ReportBlock(new ReportRow(_rp.GetString("Variability_lower") + ": "));

            // Iterate through how many posts we have, add in some variability information for each
            var factory = new ReproducibilityCriteriaFactory();
            // The criteria depend on the configured acceptance criteria, custom settings, the
            // patient's age and the flow units. The compiler then returns one result per entry,
            // which the loop below labels in order.
            var criteria = factory.Create(_settings.SpirometrySettings.AcceptanceCriteria, _settings.SpirometrySettings.CustomAcceptanceCriteriaSettings, exam.Patient.Age, _settings.DisplaySettings.FlowUnits, flowUnitString, _rp);
            var compiler = new ExaminationReproducibilityCriteriaCompiler(criteria);

            ICollection<ReproducibilityResult> result = compiler.Compile(exam);
            var stringProvider = new ReproducibilityCriteriaStringProvider(_rp);

            byte stageCnt = 0;
            bool firstOnly = true;
            // Each result becomes a two-cell row: a prefix naming the test type (relaxed if the
            // result type is one of the three Relaxed values, else forced) plus its stage, then
            // the result's variability message.
            foreach (var r in result)
            {
                string prefix;
                if (r.ResultType == ReproducibilityCriteriaResultType.CriteriaMetRelaxed || r.ResultType == ReproducibilityCriteriaResultType.CriteriaNotMetRelaxed ||
                    r.ResultType == ReproducibilityCriteriaResultType.IndeterminableRelaxed)
                {
                    prefix = _rp.GetString("TestTypeRelaxed") + " ";
                }
                else
                {
                    prefix = _rp.GetString("TestTypeForced") + " ";
                }
                if (stageCnt == 0)
                {
                    prefix += _rp.GetString("Base") + ": ";
                }
                else
                {
                    prefix += _rp.GetString("PostBd") + " " + stageCnt + ": ";
                }
                string varMessage = r.VarMessage;

                cont.Rows.Add(new ReportRow(new List<string>
                        {
                            prefix,
                            varMessage
                        }));

                // The stage counter moves on after each result, unless this is the first result
                // for a stage that has both relaxed and forced tests. Then it holds for one more
                // result. Example: stage 0 has both types and stage 1 is forced only, with three
                // results. The labels become Base, Base, PostBd 1.
                if (firstOnly)
                {
                    // If we only want 1 variability, and we have slow and forced for this stage, jump out after the forced
                    if (exam.Tests.Any(t => t.Stage == stageCnt && t.Type == TestType.RelaxedSpirometry))
                    {
                        if (exam.Tests.Any(t => t.Stage == stageCnt && t.Type == TestType.ForcedSpirometry))
                        {
                            firstOnly = false;
                            // Skipping the increment gives the next result the same stage label;
                            // firstOnly is now false, so that next result always advances the
                            // counter.
                            continue;
                        }
                    }
                }

                stageCnt++;
                firstOnly = true;
            }

            return cont;
        }

        /// <summary>
        /// Uses the same result order and stage labelling as BuildVariability. Here the heading is
        /// the title for the configured criteria, and each prefix also carries the localized result
        /// type. The result's messages can span several rows.
        /// </summary>
        private ReportBlock BuildAcceptanceResult(SpirometryExamination exam)
        {
            string flowUnitString;
            if (_settings.DisplaySettings.FlowUnits == FlowUnit.Lpm)
            {
                flowUnitString = _rp.GetString("UnitsShortFormLpm");
            }
            else
            {
                flowUnitString = _rp.GetString("UnitsShortFormLps");
            }

            // Iterate through how many posts we have, add in some variability information for each
            var factory = new ReproducibilityCriteriaFactory();
            var criteria = factory.Create(_settings.SpirometrySettings.AcceptanceCriteria, _settings.SpirometrySettings.CustomAcceptanceCriteriaSettings, exam.Patient.Age, _settings.DisplaySettings.FlowUnits, flowUnitString, _rp);
            var compiler = new ExaminationReproducibilityCriteriaCompiler(criteria);

            ICollection<ReproducibilityResult> result = compiler.Compile(exam);
            var stringProvider = new ReproducibilityCriteriaStringProvider(_rp);

            var block = new ReportBlock(new ReportRow(stringProvider.GetTitle(_settings.SpirometrySettings.AcceptanceCriteria)));
            byte stageCnt = 0;

            // Mark for only displaying 1 variability even if we have 2 successful types (relaxed forced)
            bool firstOnly = true;

            foreach (ReproducibilityResult r in result)
            {
                string prefix;
                if (r.ResultType == ReproducibilityCriteriaResultType.CriteriaMetRelaxed || r.ResultType == ReproducibilityCriteriaResultType.CriteriaNotMetRelaxed ||
                    r.ResultType == ReproducibilityCriteriaResultType.IndeterminableRelaxed)
                {
                    prefix = _rp.GetString("TestTypeRelaxed") + " ";
                }
                else
                {
                    prefix = _rp.GetString("TestTypeForced") + " ";
                }
                if (stageCnt == 0)
                {
                    prefix += _rp.GetString("Base") + ": ";
                }
                else
                {
                    prefix += _rp.GetString("PostBd") + " " + stageCnt + ": ";
                }

                prefix += stringProvider.GetResultType(r.ResultType);
                // An empty message string still splits into one empty element, so every result
                // writes at least its prefix row.
                string[] messages = stringProvider.GetMessages(r.MessageList).Split('\n');
                bool firstMessage = true;
                foreach (var message in messages)
                {
                    // The first message shares a row with the prefix; later messages go in column
                    // 2 with an empty first cell, so they line up under it.
                    if (firstMessage)
                    {
                        block.Rows.Add(new ReportRow(new List<string>
                            {
                                prefix,
                                message
                            }));
                        firstMessage = false;
                    }
                    else
                    {
                        block.Rows.Add(new ReportRow(new List<string>
                            {
                                "",
                                message
                            }));
                    }
                }

                if (firstOnly)
                {
                    // If we only want 1 variability, and we have slow and forced for this stage, jump out after the forced
                    if (exam.Tests.Any(t => t.Stage == stageCnt && t.Type == TestType.RelaxedSpirometry))
                    {
                        if (exam.Tests.Any(t => t.Stage == stageCnt && t.Type == TestType.ForcedSpirometry))
                        {
                            firstOnly = false;
                            continue;
                        }
                    }
                }

                stageCnt++;
                firstOnly = true;
            }

            return block;
        }

        /// <summary>
        /// The name is taken from the patient's own NormalValueSet, not from the set passed to the
        /// constructor; that one only feeds the lung-age calculator and the display compiler.
        /// </summary>
        private ReportBlock BuildPredictedSet(SpirometryExamination exam)
        {
            var translator = new NormalValueSetTranslator(_rp);
            string normalValueSetName = translator.GetName(exam.Patient.NormalValueSet);
            return new ReportBlock(new List<ReportRow>
                {
                    new ReportRow(new List<string>
                        {
                            _rp.GetString("NormalValueSet"),
                            normalValueSetName
                        })
                });
        }

        private ReportBlock BuildInterpretation(SpirometryExamination exam)
        {
            // Predicted values come from the patient's normal value set, and the scheme is chosen
            // by the configured interpretation scheme type.
            NormalValueList nvl = NormalValueSetFactory.Create(exam.Patient.NormalValueSet).CreateList(exam.Patient);
            IInterpretationScheme scheme = new InterpretationSchemeFactory(exam, _settings.SpirometrySettings.InterpretationSchemeType, exam.Patient, nvl).Create();
            var interpretations = new List<Interpretation>();
            // An interpretation is calculated for each of stages 0 to 2 that has a test of any
            // type; this differs from BuildExamGrade, which needs a forced test.
            if (exam.Tests.Any(t => t.Stage == 0))
            {
                interpretations.Add(scheme.CalculateInterpretationForStage(exam, 0));
            }
            if (exam.Tests.Any(t => t.Stage == 1))
            {
                interpretations.Add(scheme.CalculateInterpretationForStage(exam, 1));
            }
            if (exam.Tests.Any(t => t.Stage == 2))
            {
                interpretations.Add(scheme.CalculateInterpretationForStage(exam, 2));
            }

            InterpretationStringProvider stringProvider = new InterpretationStringProvider(_rp);

            var block = new ReportBlock(new ReportRow($"{_rp.GetString("Interpretation")} ({stringProvider.GetSource(_settings.SpirometrySettings.InterpretationSchemeType)}):"));

            // Stage labels come from each interpretation's own Stage value, not from a running
            // counter as in BuildExamGrade and BuildVariability.
            foreach (var interpretation in interpretations)
            {
                // Preface the exam grade message with the prefix of base, or PostBd #.
                string stageInfo = "";
                if (interpretation.Stage == 0)
                {
                    stageInfo = _rp.GetString("Base") + ": ";
                }
                else
                {
                    stageInfo = _rp.GetString("PostBd") + " " + interpretation.Stage + ": ";
                }

                string interpretationResult = stringProvider.GetInterpretation(interpretation.Value);

                block.Rows.Add(new ReportRow(new List<string>
                {
                    stageInfo,
                    interpretationResult
                }));
            }

            return block;
        }

        private ReportBlock BuildSoftwareAndVersion()
        {
            // Name and version are read from the assembly that contains this class.
            var version = new AssemblyProperties(System.Reflection.Assembly.GetAssembly(GetType()));

            return new ReportBlock(new ReportRow(string.Format("{0} v{1}", version.ApplicationName, version.LorvetorVersionString)));
        }

        /// <summary>
        /// Heading row, then nine label/value rows. Values are formatted with the display date
        /// format and separator and the height and weight units.
        /// </summary>
        private ReportBlock BuildPatientDetails(IPatient patient, SpirometryExamination exam)
        {
            var formatter = new PatientFormatter(new DateTimeFormatter(_settings.DisplaySettings.DateFormat, _settings.DisplaySettings.DateSeparator), _settings.DisplaySettings.HeightUnits, _settings.DisplaySettings.WeightUnits, _rp);

            var cont = new ReportBlock(new List<ReportRow>
                {
                    new ReportRow(_rp.GetString("PatientDetails")),
                    new ReportRow(new List<string> {_rp.GetString("Name"), formatter.GetFullName(patient)}),
                    new ReportRow(new List<string> {_rp.GetString("PatientID"), patient.PatientNumber}),
                    new ReportRow(new List<string> {_rp.GetString("Gender"), formatter.GetGender(patient)}),
                    new ReportRow(new List<string> {_rp.GetString("Dob"), formatter.GetPatientAge(exam.Patient)}),
                    new ReportRow(new List<string> {_rp.GetString("Height"), formatter.GetHeightWithUnits(patient)}),
                    new ReportRow(new List<string> {_rp.GetString("Weight"), formatter.GetWeightWithUnits(patient)}),
                    new ReportRow(new List<string> {_rp.GetString("Smoker"), formatter.GetShortSmokingStatus(patient)}),
                    new ReportRow(new List<string> {_rp.GetString("Origin"), formatter.GetEthnicOrigin(patient)}),
                    new ReportRow(new List<string> {_rp.GetString("Factor"), formatter.GetCorrectionFactor(patient)}),
                });

            return cont;
        }

        private ReportBlock BuildBestTestResults(SpirometryExamination exam, TestType testType)
        {
            PrintTable printTable = BestResultsPrintTableBuilder.Build(testType, exam, _settings, _displayMeasurementCompiler, _rp);
            return ConvertPrintTableToReporyBlock(printTable);
        }

        private ReportBlock BuildAllTestResults(SpirometryExamination exam, TestType testType)
        {
            PrintTable printTable = AllResultsPrintTableBuilder.Build(testType, exam, _settings, _displayMeasurementCompiler, _rp);
            return ConvertPrintTableToReporyBlock(printTable);
        }

        /// <summary>
        /// The table's title goes in its own row first. Next comes one header row holding the names
        /// of columns marked DrawHeader; it is left out if no column is marked. Then each print row
        /// that is not a OneColumnRow becomes a row of its cell texts in order. Header names are
        /// packed from column 1 while every data cell is kept, so they line up only when
        /// header-less columns come last.
        /// </summary>
        private static ReportBlock ConvertPrintTableToReporyBlock(PrintTable printTable)
        {
            ReportBlock block = new ReportBlock();

            block.Rows.Add(new ReportRow(printTable.Title));

            var headersRow = new ReportRow();
            foreach (PrintTable.Column col in printTable.Columns.Where(col => col.DrawHeader))
            {
                headersRow.Cells.Add(col.Name);
            }

            if (headersRow.Cells.Count > 0)
            {
                block.Rows.Add(headersRow);
            }

            foreach (PrintTable.Row printTableRow in printTable.Rows.Where(printTableRow => !printTableRow.OneColumnRow))
            {
                var row = new ReportRow();
                foreach (PrintTable.Cell cell in printTableRow.Cells)
                {
                    row.Cells.Add(cell.Text);
                }

                block.Rows.Add(row);
            }

            return block;
        }

        /// <summary>
        /// Each row's cells go to columns 1, 2, 3 and so on of the current row, then the cursor
        /// moves down one. A row with no cells still uses up a sheet row, and an EmptyRow block
        /// leaves exactly one blank row.
        /// </summary>
        private void AddBlock(ReportBlock reportBlock)
        {
            foreach (var row in reportBlock.Rows)
            {
                int currentCell = 1;
                foreach (var cell in row.Cells)
                    _worksheet.Range[_rowIndex, currentCell++].Text = cell;
                _rowIndex++;
            }
        }
    }
}
