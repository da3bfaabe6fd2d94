/*
 * Copies spirometry data from a source database to a target database. Convert writes a new target
 * file, then walks each source patient, its examinations and each examination's forced and relaxed
 * tests. At each level it inserts the row with a zero id and passes the id the target assigns down
 * to the child rows, so foreign keys are remapped level by level. GetAllData reads the same source
 * hierarchy into detached ImportedPatient objects, with every id set to zero and each examination
 * carrying its tests. ProgressChanged is raised once per patient before that patient is copied.
 */
using SpiroConnect.Common.DataAccess;
using LorveTor.Business;
using System;
using System.Collections.Generic;

namespace SpiroConnect.DataAccess
{
    /// <summary>
    /// Progress payload: a 1-based position within the patient list and the total count of that
    /// list.
    /// </summary>
    public class PatientProgressEventArgs : EventArgs
    {
        public int CurrentPatient { get; set; }

        public int TotalPatients { get; set; }
    }

    public class DatabaseConverter
    {
        private readonly IDatabaseFactory sourceDatabaseFactory;
        private readonly IDatabaseFactory targetDatabaseFactory;

        /// <summary>
        /// Raised on the calling thread before each patient is processed, so a handler runs
        /// synchronously inside the copy loop.
        /// </summary>
        public event EventHandler<PatientProgressEventArgs> ProgressChanged;

        public DatabaseConverter(IDatabaseFactory sourceDatabaseFactory, IDatabaseFactory targetDatabaseFactory)
        {
            this.sourceDatabaseFactory = sourceDatabaseFactory;
            this.targetDatabaseFactory = targetDatabaseFactory;
        }

        public void Convert()
        {
            IPatientRepository sourcePatientRepository = sourceDatabaseFactory.CreatePatientRepository();

            //create database
            targetDatabaseFactory.CreateDatabaseManager().CreateDatabase(targetDatabaseFactory.DatabaseFilePath);

            // Built only after the template has been written to DatabaseFilePath, because the
            // target repositories are constructed on that same path.
            IPatientRepository targetPatientRepository = targetDatabaseFactory.CreatePatientRepository();

            // The Count of this collection becomes TotalPatients in every progress event.
            ICollection<IPatient> sourcePatients = sourcePatientRepository.GetAll();
            int currentProgress = 1;
            foreach (IPatient sourcePatient in sourcePatients)
            {
                //update progress
                if (ProgressChanged != null)
                {
                    // The counter advances only when there is a subscriber. With three patients a
                    // subscriber sees CurrentPatient 1, 2, 3, each with TotalPatients 3.
                    ProgressChanged(this, new PatientProgressEventArgs() { CurrentPatient = currentProgress++, TotalPatients = sourcePatients.Count});
                }

                // The source id must be kept before it is overwritten, because it is the only key
                // left for finding this patient's examinations in the source database. Note that
                // the source patient object itself is changed by the steps below.
                uint sourcePatientId = sourcePatient.PatientId;
                sourcePatient.PatientId = 0; //set this to 0 so that it is auto-generated when added to the target
                targetPatientRepository.Add(sourcePatient);
                //sourcePatient.PatientId now holds the patientId in the target database

                ConvertExaminationsForPatient(sourcePatientId, sourcePatient.PatientId);
            }
        }

        public void Merge()
        {
            IPatientRepository sourcePatientRepository = sourceDatabaseFactory.CreatePatientRepository();
            IPatientRepository targetPatientRepository = targetDatabaseFactory.CreatePatientRepository();

            ICollection<IPatient> sourcePatients = sourcePatientRepository.GetAll();
            int currentProgress = 1;
            foreach (IPatient sourcePatient in sourcePatients)
            {
                //update progress
                if (ProgressChanged != null)
                {
                    ProgressChanged(this, new PatientProgressEventArgs() { CurrentPatient = currentProgress++, TotalPatients = sourcePatients.Count });
                }

                uint sourcePatientId = sourcePatient.PatientId;
                sourcePatient.PatientId = 0; //set this to 0 so that it is auto-generated when added to the target
            }
        }

        /// <summary>
        /// Builds an in-memory copy of the whole source database without writing anything. Source
        /// patient objects keep their ids; the examination and test objects returned by the
        /// repositories are changed in place.
        /// </summary>
        public IList<ImportedPatient> GetAllData()
        {
            List<ImportedPatient> importedPatients = new List<ImportedPatient>();

            IPatientRepository sourcePatientRepository = sourceDatabaseFactory.CreatePatientRepository();
            IExaminationRepository sourceExaminationRepository = sourceDatabaseFactory.CreateExaminationRepository();

            IRelaxedTestRepository sourceRelaxedTestRepository = sourceDatabaseFactory.CreateRelaxedTestRepository();
            IForcedTestRepository sourceForcedTestRepository = sourceDatabaseFactory.CreateForcedTestRepository();


            ICollection<IPatient> sourcePatients = sourcePatientRepository.GetAll();
            foreach (IPatient sourcePatient in sourcePatients)
            {
                // The normal value set is handed to the constructor rather than copied as a
                // property like the other fields below.
                ImportedPatient importedPatient = new ImportedPatient(sourcePatient.NormalValueSet);

                uint sourcePatientId = sourcePatient.PatientId;

                importedPatient.DateCreated = sourcePatient.DateCreated;
                importedPatient.DateOfBirth = sourcePatient.DateOfBirth;
                importedPatient.EthnicOrigin = sourcePatient.EthnicOrigin;
                importedPatient.Factor = sourcePatient.Factor;
                importedPatient.FirstName = sourcePatient.FirstName;
                importedPatient.Gender = sourcePatient.Gender;
                importedPatient.Height = sourcePatient.Height;
                importedPatient.LastName = sourcePatient.LastName;
                importedPatient.PackYears = sourcePatient.PackYears;
                importedPatient.PatientId = 0; //set this to 0 so that it is auto-generated when added to the target
                importedPatient.PatientNumber = sourcePatient.PatientNumber;
                importedPatient.Smoker = sourcePatient.Smoker;
                importedPatient.Weight = sourcePatient.Weight;

                // Examinations are looked up by the source patient id. The ImportedPatient's id
                // has already been zeroed and cannot be used for this.
                IEnumerable<IExamination> exams = sourceExaminationRepository.GetByPatientId(sourcePatientId);
                foreach(IExamination exam in exams)
                {
                    uint sourceExamId = exam.Id;

                    IEnumerable<ITest> relaxedTests = sourceRelaxedTestRepository.GetByExamId(sourceExamId);
                    foreach(ITest relaxedTest  in relaxedTests)
                    {
                        relaxedTest.ExaminationId = 0;
                        relaxedTest.PatientId = 0;
                        relaxedTest.Id = 0;

                        // Tests are appended to the examination's own Tests collection, relaxed
                        // tests first and then forced tests, so callers see them in that order.
                        exam.Tests.Add(relaxedTest);
                    }

                    IEnumerable<ITest> forcedTests = sourceForcedTestRepository.GetByExamId(sourceExamId);
                    foreach(ITest forcedTest  in forcedTests)
                    {
                        forcedTest.ExaminationId = 0;
                        forcedTest.PatientId = 0;
                        forcedTest.Id = 0;

                        exam.Tests.Add(forcedTest);
                    }

                    exam.PatientId = 0;
                    // Assumes every examination returned by the repository has a non-null Patient;
                    // otherwise this line throws a NullReferenceException.
                    exam.Patient.PatientId = 0;
                    exam.Id = 0;

                    importedPatient.Exams.Add(exam);
                }

                importedPatients.Add(importedPatient);
            }

            return importedPatients;
        }

        /// <summary>
        /// Copies one patient's examinations and their tests into the target. New repository
        /// instances are built on each call, that is, once per patient.
        /// </summary>
        private void ConvertExaminationsForPatient(uint sourcePatientId, uint targetPatientId)
        {
            IExaminationRepository sourceExaminationRepository = sourceDatabaseFactory.CreateExaminationRepository();
            IExaminationRepository targetExaminationRepository = targetDatabaseFactory.CreateExaminationRepository();

            IEnumerable<IExamination> exams = sourceExaminationRepository.GetByPatientId(sourcePatientId);
            foreach (IExamination exam in exams)
            {
                // Saved before the id is zeroed, because the source tests are looked up by the
                // source examination id.
                uint sourceExamId = exam.Id;
                exam.Id = 0; //set this to 0 so that it is auto-generated when added to the target
                // The examination is moved to the patient's new id. For example, source patient 12
                // inserted as target patient 3 yields examinations with PatientId 3.
                exam.PatientId = targetPatientId;
                targetExaminationRepository.Add(exam);
                //exam.Id now holds the examId in the target database

                ConvertForcedTestsForPatientExam(sourceExamId, targetPatientId, exam.Id);
                // Both test copies run only after Add, since they need the target examination id
                // that Add writes back into exam.Id.
                ConvertRelaxedTestsForPatientExam(sourceExamId, targetPatientId, exam.Id);
            }
        }

        /// <summary>
        /// Each relaxed test gets a fresh id and has both foreign keys replaced with the target
        /// patient and examination ids before insertion.
        /// </summary>
        private void ConvertRelaxedTestsForPatientExam(uint sourceExamId, uint targetPatientId, uint targetExamId)
        {
            IRelaxedTestRepository sourceRelaxedTestRepository = sourceDatabaseFactory.CreateRelaxedTestRepository();
            IRelaxedTestRepository targetRelaxedTestRepository = targetDatabaseFactory.CreateRelaxedTestRepository();

            IEnumerable<ITest> relaxedTests = sourceRelaxedTestRepository.GetByExamId(sourceExamId);
            foreach(ITest relaxedTest in relaxedTests)
            {
                relaxedTest.Id = 0; //set this to 0 so that it is auto-generated when added to the target
                relaxedTest.PatientId = targetPatientId;
                relaxedTest.ExaminationId = targetExamId;

                targetRelaxedTestRepository.Add(relaxedTest);
            }
        }

        /// <summary>
        /// Same remapping as for relaxed tests: a zero id so the target generates a new one, and
        /// the target patient and examination ids as foreign keys.
        /// </summary>
        private void ConvertForcedTestsForPatientExam(uint sourceExamId, uint targetPatientId, uint targetExamId)
        {
            IForcedTestRepository sourceForcedTestRepository = sourceDatabaseFactory.CreateForcedTestRepository();
            IForcedTestRepository targetForcedTestRepository = targetDatabaseFactory.CreateForcedTestRepository();

            IEnumerable<ITest> forcedTests = sourceForcedTestRepository.GetByExamId(sourceExamId);
            foreach (ITest forcedTest in forcedTests)
            {
                forcedTest.Id = 0; //set this to 0 so that it is auto-generated when added to the target
                forcedTest.PatientId = targetPatientId;
                forcedTest.ExaminationId = targetExamId;

                targetForcedTestRepository.Add(forcedTest);
            }
        }
    }
}
