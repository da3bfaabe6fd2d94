using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Interpretations;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Business.Spirometry.Quality;
using LorveTor.Business.Spirometry.Reproducibility;
using LorveTor.Common;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
    /// <summary>
    /// All five fields are set once in the constructor and only read afterwards, so one instance
    /// always exports with the same set, scheme, criteria and PDF path.
    /// </summary>
    public class GdtExaminationSummaryWriter : GdtLineCollectionWriter, IExaminationSummaryWriter
    {
        /// <summary>
        /// Only its SetName is used, as the text of the predicted-set line.
        /// </summary>
        private readonly NormalValueList _normalValueList;
        /// <summary>
        /// Supplies both the per-stage interpretations and the SchemeType shown in the scheme
        /// header line.
        /// </summary>
        private readonly IInterpretationScheme _interpretationScheme;
        /// <summary>
        /// Given to the reproducibility compiler for every export, and its Type selects the
        /// acceptance-criteria title.
        /// </summary>
        private readonly ReproducibilityCriteria reproducibilityCriteria;
        /// <summary>
        /// A null or empty value leaves the PDF reference block out of the output.
        /// </summary>
        private readonly string _pdfOutputFilePath;
        private readonly IResourceProvider _resourceProvider;

        public GdtExaminationSummaryWriter(ICollection<GdtLine> gdtLineCollection,
                                           NormalValueList normalValueList,
                                           IInterpretationScheme interpretationScheme,
                                           ReproducibilityCriteria reproducibilityCriteria,
                                           string pdfOutputFilePath,
                                           IResourceProvider resourceProvider
                                          )
            : base(gdtLineCollection)
        {
            _normalValueList = normalValueList;
            this._interpretationScheme = interpretationScheme;
            this.reproducibilityCriteria = reproducibilityCriteria;
            _pdfOutputFilePath = pdfOutputFilePath;
            _resourceProvider = resourceProvider;
        }

        /// <summary>
        /// The type check comes before the first WriteLine, so a non-spirometry examination throws
        /// without adding any line.
        /// </summary>
        public void Write(IExamination exam, ushort maxStage)
        {
            SpirometryExamination examination = exam as SpirometryExamination;
            if (examination == null)
            {
                throw new Exception("Only Spirometry Examinations are supported");
            }

            // An empty 6228 line opens the summary section ahead of the predicted-set line.
            WriteLine(new GdtLine("6228", ""));

            // After the header the predicted set and interpretation results are written
            WriteLine(new GdtLine("6227", String.Format("{0}: {1}", _resourceProvider.GetString("PredictedSet"), _normalValueList.SetName)));

            // The order of these calls is the order of the sections in the output, so moving a
            // call moves its lines.
            WriteInterpretations(examination, maxStage);
            WriteAcceptanceCriteria(examination, maxStage);

            WriteExamGrades(examination, maxStage);
            
            // Only a non-empty path adds the 6302–6305 lines, and the path is written exactly as
            // given.
            if (!string.IsNullOrEmpty(_pdfOutputFilePath))
            {
                WriteLine(new GdtLine("6302", "4984"));
                WriteLine(new GdtLine("6303", "PDF"));
                WriteLine(new GdtLine("6304", "Report"));
                WriteLine(new GdtLine("6305", _pdfOutputFilePath));
            }
        }

        /// <summary>
        /// Writes the criteria-set title, then one 6228 line per reproducibility result, assigning
        /// results to stages by their position. A stage that has both relaxed and forced tests
        /// takes two consecutive results; any other stage takes one. For example, take maxStage 1,
        /// with stage 0 holding both test types and stage 1 only forced tests. Results 1 and 2 are
        /// labelled Base, result 3 is labelled PostBd 1, then stageCnt becomes 2 and the method
        /// returns, so any further results are not written.
        /// </summary>
        private void WriteAcceptanceCriteria(SpirometryExamination examination, ushort maxStage)
        {
            ExaminationReproducibilityCriteriaCompiler reproducibilityCriteriaCompiler = new ExaminationReproducibilityCriteriaCompiler(reproducibilityCriteria);
            ICollection<ReproducibilityResult> reproducibilityResults = reproducibilityCriteriaCompiler.Compile(examination);

            var stringProvider = new ReproducibilityCriteriaStringProvider(_resourceProvider);

            WriteLine(new GdtLine("6227", String.Format("{0}: {1}", _resourceProvider.GetString("AcceptanceCriteriaSet"), stringProvider.GetTitle(reproducibilityCriteria.Type))));
            byte stageCnt = 0;
            // True while the current stage has not used its first result yet. It is cleared after
            // the first result of a two-result stage, so the next result stays on the same stage.
            bool firstReproducibilityNotApplicable = true;

            foreach (ReproducibilityResult reproducibilityResult in reproducibilityResults)
            {
                string header = "";
                if (stageCnt == 0)
                {
                    header = _resourceProvider.GetString("Base") + ": ";
                }
                else
                {
                    header = _resourceProvider.GetString("PostBd") + " " + stageCnt + ": ";
                }
                header += stringProvider.GetResultType(reproducibilityResult.ResultType);
                string reproducibilityResultMessages = stringProvider.GetMessages(reproducibilityResult.MessageList);
                // Line feeds are removed so that the joined messages stay within one 6228 line.
                // Text that has no line feed is left as it is.
                if (reproducibilityResultMessages.Contains("\n"))
                {
                    reproducibilityResultMessages = reproducibilityResultMessages.Replace("\n", "");
                }
                WriteLine(new GdtLine("6228", String.Format("{0} {1}", header, reproducibilityResultMessages)));
                
                // Both test types must exist at this stage for it to take a second result;
                // otherwise the stage advances after this single result.
                if (firstReproducibilityNotApplicable &&
                    examination.Tests.Any(t => t.Stage == stageCnt && t.Type == TestType.RelaxedSpirometry) && 
                    examination.Tests.Any(t => t.Stage == stageCnt && t.Type == TestType.ForcedSpirometry))
                {
                    firstReproducibilityNotApplicable = false;
                }
                else
                {
                    stageCnt++;
                    firstReproducibilityNotApplicable = true;
                }

                // The check runs after the line is written, so the result that pushes stageCnt
                // past maxStage is still output before the method stops.
                if (stageCnt > maxStage)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Writes the scheme header, then one line for each stage from 0 to maxStage that has at
        /// least one test. Stages without tests are skipped, so with maxStage 1 and tests only at
        /// stage 0, a single Base line is written.
        /// </summary>
        private void WriteInterpretations(SpirometryExamination examination, ushort maxStage)
        {
            var stringProvider = new InterpretationStringProvider(_resourceProvider);

            WriteLine(new GdtLine("6227", String.Format("{0}: {1}", _resourceProvider.GetString("InterpretationScheme"), stringProvider.GetSource(this._interpretationScheme.SchemeType))));

            List<Interpretation> interpretations = new List<Interpretation>();
            // All interpretations are calculated before any is written. An exception from the
            // scheme therefore leaves only the header line, with no interpretation lines after it.
            for(ushort stage = 0; stage <= maxStage; stage++)
            {
                if (examination.Tests.Any(t => t.Stage == stage))
                {
                    interpretations.Add(this._interpretationScheme.CalculateInterpretationForStage(examination, stage));
                }
            }

            foreach (Interpretation interpretation in interpretations)
            {
                string stage;
                // Stage 0 gets the Base label; any other stage gets PostBd followed by its number,
                // for example PostBd 1.
                if (interpretation.Stage == 0)
                {
                    stage = _resourceProvider.GetString("Base");
                }
                else
                {
                    stage = _resourceProvider.GetString("PostBd") + " " + interpretation.Stage;
                }
                WriteLine(new GdtLine("6228", string.Format("{0} {1}:  {2}", stage, _resourceProvider.GetString("Interpretation"), stringProvider.GetInterpretation(interpretation.Value))));
            }
        }

        private void WriteExamGrades(SpirometryExamination examination, ushort maxStage)
        {
        }
    }
}
