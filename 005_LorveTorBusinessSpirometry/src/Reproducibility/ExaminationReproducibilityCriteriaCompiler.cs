/*
 * Builds the list of reproducibility results for an examination by asking the criteria calculator
 * given at construction for a relaxed and a forced result per stage, for stages 0, 1 and 2 only.
 */
using System.Collections.Generic;
using System.Linq;

namespace LorveTor.Business.Spirometry.Reproducibility
{
    public class ExaminationReproducibilityCriteriaCompiler
    {
        private readonly ReproducibilityCriteria reproducibilityCriteriaCalculator;

        public ExaminationReproducibilityCriteriaCompiler(ReproducibilityCriteria reproducibilityCriteriaCalculator)
        {
            this.reproducibilityCriteriaCalculator = reproducibilityCriteriaCalculator;
        }

        public ICollection<ReproducibilityResult> Compile(SpirometryExamination examination)
        {
            var examinationReproducibilityCriteria = new List<ReproducibilityResult>();
            
            // Results come in stage order and, within a stage, relaxed before forced; a stage with
            // no tests of a type adds nothing, so an examination without tests yields an empty
            // list.
            AddReproducibilityForStage(examination, 0, examinationReproducibilityCriteria);
            AddReproducibilityForStage(examination, 1, examinationReproducibilityCriteria);
            AddReproducibilityForStage(examination, 2, examinationReproducibilityCriteria);


            return examinationReproducibilityCriteria;
        }

        /// <summary>
        /// Tests at stages other than 0 to 2 are never looked at.
        /// </summary>
        private void AddReproducibilityForStage(SpirometryExamination examination, int stage, ICollection<ReproducibilityResult> results)
        {
            if (examination.Tests.Any(t => t.Stage == stage && t.Type == TestType.RelaxedSpirometry))
                results.Add(reproducibilityCriteriaCalculator.GetRelaxedReproCriteria(examination, stage));

            if (examination.Tests.Any(t => t.Stage == stage && t.Type == TestType.ForcedSpirometry))
                results.Add(reproducibilityCriteriaCalculator.GetForcedReproCriteria(examination, stage));
        }
    }
}
