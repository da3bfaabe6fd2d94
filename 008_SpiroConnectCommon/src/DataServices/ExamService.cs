/*
 * Wraps the examination, forced-test and relaxed-test repositories behind one service and keeps a
 * caller-supplied list of examinations that were added or changed. Most reads go straight to a
 * repository. GetPopulatedExaminationsById is the exception: it loads an examination, scores its
 * forced tests for quality and attaches forced and relaxed tests as one list. AddExamination,
 * UpdateExamination and AddTest write through the matching repository and then append the
 * examination to the shared list, while RemoveTest touches only the repositories.
 */
using System.Collections.Generic;
using System.Linq;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Quality;
using LorveTor.Business.Spirometry.Quality.Ats;
using SpiroConnect.Common.DataAccess;

namespace SpiroConnect.Common.DataServices
{
    public class ExamService
    {
        public IExaminationRepository ExaminationRepository { get; private set; }
        public IForcedTestRepository ForcedTestRepository { get; private set; }
        public IRelaxedTestRepository RelaxedTestRepository { get; private set; }

        /// <summary>
        /// Owned by whoever constructed the service, so entries appended here are visible to that
        /// owner; this class only adds to it and removes from it.
        /// </summary>
        private readonly IList<IExamination> _newAndUpdatedExams;

        public ExamService(IExaminationRepository examinationRepository, IForcedTestRepository forcedTestRepository,
            IRelaxedTestRepository relaxedTestRepository, IList<IExamination> newAndUpdatedExams)
        {
            ExaminationRepository = examinationRepository;
            ForcedTestRepository = forcedTestRepository;
            RelaxedTestRepository = relaxedTestRepository;

            _newAndUpdatedExams = newAndUpdatedExams;
        }

        /// <summary>
        /// Gets all Examinations for patient.
        /// </summary>
        /// <param name="patientId">The patient identifier.</param>
        /// <returns></returns>
        /// <remarks>
        /// Examinations are unpopulated (only id is present)
        /// </remarks>
        public IEnumerable<IExamination> GetExaminationByPatientId(uint patientId)
        {
            return ExaminationRepository.GetByPatientId(patientId);
        }

        /// <summary>
        /// Gets examination summaries for the specified patient.
        /// </summary>
        /// <param name="patientId">The patient identifier.</param>
        /// <returns></returns>
        public IEnumerable<IExaminationSummary> GetExamSummariesByPatientId(uint patientId)
        {
            return ExaminationRepository.GetExamSummariesByPatientId(patientId);
        }

        /// <summary>
        /// Gets examination summaries
        /// </summary>
        /// <returns></returns>
        public IEnumerable<IExaminationSummary> GetExamSummaries()
        {
            return ExaminationRepository.GetExamSummaries();
        }

        /// <summary>
        /// Gets the populated examinations by identifier.
        /// </summary>
        /// <param name="examId">The exam identifier.</param>
        /// <returns></returns>
        public IExamination GetPopulatedExaminationsById(uint examId, uint QualityBitfield)
        {
            var examination = ExaminationRepository.GetById(examId);

            var forcedTest = ForcedTestRepository.GetByExamId(examId);

            // Run quality type check
            ExamQualityTypeChecker checker = new ExamQualityTypeChecker();
            // isAts2019 is decided from the forced tests alone, since the relaxed tests are not
            // loaded until later.
            examination.isAts2019 = checker.Check(forcedTest);

            // Quality check all forced tests
            var qualityCalculator = new AtsQualityCalculator(examination.Patient, AtsQualityFlags.GoodBlow, QualityBitfield);
            // One calculator scores every forced test, built from the examination's patient,
            // GoodBlow and the caller's QualityBitfield, which is passed through unchanged.
            foreach (var o in forcedTest)
            {
                // In theory, we could do this in the repository but I think it is better to keep the code in one place
                var test = (SpirometryForcedTest)o;
                // The direct cast throws InvalidCastException for any element that is not a
                // SpirometryForcedTest; the score is written back onto the test object itself.
                test.AtsQuality = (AtsQualityFlags)qualityCalculator.Calculate(test);
            }

            var slowTest = RelaxedTestRepository.GetByExamId(examId);

            // Merge forced and relaxed tests
            var mergeTests = forcedTest.Concat(slowTest);
            // Forced tests come first, then relaxed tests, each in repository order; the new list
            // replaces whatever Tests held before.
            examination.Tests = new List<ITest>(mergeTests.ToList());

            return examination;
        }

        public void AddExamination(IExamination examination)
        {
            ExaminationRepository.Add(examination);
            // Appended without checking for an earlier entry, unlike UpdateExamination and
            // AddTest.
            _newAndUpdatedExams.Add(examination);
        }

        public void UpdateExamination(IExamination examination)
        {
            ExaminationRepository.Modify(examination);
            // Removing a matching earlier entry before appending moves this examination to the end
            // of the list.
            if (_newAndUpdatedExams.Contains(examination))
                _newAndUpdatedExams.Remove(examination);
            _newAndUpdatedExams.Add(examination);
        }

        public void AddTest(IExamination examination, ITest test)
        {
            // The test takes the examination's patient before it is stored.
            test.PatientId = examination.PatientId;

            // Routing is by runtime type; an ITest that is neither forced nor relaxed reaches no
            // repository, but the list below is still updated.
            if (test is SpirometryForcedTest)
            {
                ForcedTestRepository.Add(test);
            }
            else if (test is SpirometryRelaxedTest)
            {
                RelaxedTestRepository.Add(test);
            }

            // The earlier entry is found by comparing Id with test.ExaminationId, and the
            // examination passed in is appended at the end in its place.
            var newExam = _newAndUpdatedExams.FirstOrDefault(o => o.Id == test.ExaminationId);
            if (newExam != null)
                _newAndUpdatedExams.Remove(newExam);
            _newAndUpdatedExams.Add(examination);
        }

        public void RemoveTest(ITest test)
        {
            // Deletion is routed by runtime type as in AddTest, and the tracked list is left
            // unchanged.
            if (test is SpirometryForcedTest)
            {
                ForcedTestRepository.Delete(test);
            }
            else if (test is SpirometryRelaxedTest)
            {
                RelaxedTestRepository.Delete(test);
            }
        }
    }
}
