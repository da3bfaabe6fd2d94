/*
 * Turns a ".scd" import database into a list of ImportedPatient objects for merging into the
 * current database. The constructor converts a SQL Server CE file to SQLite in place when needed,
 * upgrades its schema with a backup, validates it and marks the source valid. DetectSource then
 * starts StartPrep, which runs ExtractDb on a worker task. ExtractDb copies patients, exams and
 * tests with their ids zeroed, reports percentage progress and then raises MergeDataReady. Start
 * afterwards hands the finished list to BulkDataComplete subscribers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SpiroConnect.Common;
using SpiroConnect.Common.DataImport;
using SpiroConnect.DataAccess;
using SpiroConnect.DataAccess.SqlServerCe;
using SpiroConnect.DataAccess.SqLite;
using LorveTor.Business;
using LorveTor.Common;
using System.Threading.Tasks;
using SpiroConnect.Common.DataAccess;

namespace SpiroConnectPcSoftware.DataImport.Database
{
    /// <summary>
    /// Database importer
    /// </summary>
    public class DatabaseBulkDataImportSource : IBulkDataImportSource
    {
        /// <summary>
        /// The import database path
        /// </summary>
        private string importFileName;

        // Database reader for the SqLite import database
        private SqLiteDatabaseFactory sqLiteFactory;

        // Database reader for the current SqLite database
        private SqLiteDatabaseFactory currentDBsqLiteFactory;

        /// <summary>
        /// The resource provider to use for feedback
        /// </summary>
        private IResourceProvider rp;

        // True once the ".scd" import file has been upgraded and validated
        private bool sourceValid;

        public event EventHandler SourceDetected;

        public event EventHandler MergeDataReady;

        /// <summary>
        /// Relaxed plus forced test count in the import file, set by ExtractDb and zero before it
        /// runs.
        /// </summary>
        public int TotalTests;

        /// <summary>
        /// Only a path ending in ".scd", compared case-sensitively, is prepared; any other path
        /// leaves sourceValid false and the import factory null.
        /// </summary>
        public DatabaseBulkDataImportSource(string importFN, string currentDB, IResourceProvider rprov)
        {
            importFileName = importFN;
            rp = rprov;
            plist = new List<ImportedPatient>();
            currentDBsqLiteFactory = new SqLiteDatabaseFactory(currentDB, rp);
            if (importFileName.EndsWith(".scd"))
            {
                // Conversion comes first because the SQLite factory below is created for the same
                // path, which by then holds the converted file.
                ConvertDatabaseIfSqlCe(importFileName); //For SCD2 databases
                sqLiteFactory = new SqLiteDatabaseFactory(importFileName, rp);
                // Validation runs only if the upgrade step returns true, because && stops at the
                // first false.
                if (CheckAndUpgradeDatabase(importFileName) &&
                    ValidateDatabase(importFileName))
                {
                    sourceValid = true;
                    if (SourceDetected != null)
                    {
                        SourceDetected(this, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// Needs both a valid source and a SourceDetected subscriber; otherwise neither the event
        /// nor extraction happens.
        /// </summary>
        public void DetectSource()
        {
            if (SourceDetected != null && sourceValid)
            {
                SourceDetected(this, new EventArgs());
                StartPrep();
            }
        }

        /// <summary>
        /// Filled by ExtractDb without being cleared first, so a second run appends to the existing
        /// entries.
        /// </summary>
        List<ImportedPatient> plist;

        /// <summary>
        /// This is async void, so callers cannot await it. Exceptions from the task are shown to
        /// the user here. Progress and MergeDataReady run on a worker thread.
        /// </summary>
        public async void StartPrep()
        {
            try
            {
                await Task.Factory.StartNew(() =>
                {
                    ExtractDb();
                    return true;
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Runs on whatever thread calls it, and StartPrep is what moves it to a worker task. It
        /// requires the import factory, so it only works for a ".scd" source.
        /// </summary>
        public void ExtractDb()
        {
            var patientRep = sqLiteFactory.CreatePatientRepository();
            var examRep = sqLiteFactory.CreateExaminationRepository();
            var relRep = sqLiteFactory.CreateRelaxedTestRepository();
            var forceRep = sqLiteFactory.CreateForcedTestRepository();
            var patientslist = patientRep.GetAll();

            int ttest = (int)forceRep.CountTests() + (int)relRep.CountTests();
            TotalTests = ttest;
            int j = 0;

            foreach (var patient in patientslist)
            {
                // Each field is copied into a new ImportedPatient. The source PatientId is kept in
                // tempID only to find the patient's exams, and the copy's id is zero.
                var newpat = new ImportedPatient(patient.NormalValueSet);

                var tempID = patient.PatientId;
                newpat.DateCreated = patient.DateCreated;
                newpat.DateOfBirth = patient.DateOfBirth;
                newpat.EthnicOrigin = patient.EthnicOrigin;
                newpat.Factor = patient.Factor;
                newpat.FirstName = patient.FirstName;
                newpat.Gender = patient.Gender;
                newpat.Height = patient.Height;
                newpat.LastName = patient.LastName;
                newpat.PackYears = patient.PackYears;
                newpat.PatientId = 0;
                newpat.PatientNumber = patient.PatientNumber;
                newpat.Smoker = patient.Smoker;
                newpat.Weight = patient.Weight;

                var patientExams = examRep.GetByPatientId(tempID);
                foreach (var exam in patientExams)
                {
                    var examId = exam.Id;
                    var relaxedTests = relRep.GetByExamId(examId);
                    foreach (var relaxedTest in relaxedTests)
                    {
                        // Tests, exams and each exam's patient lose their ids, so nothing keeps a
                        // key from the import database. The counter j counts every test added.
                        relaxedTest.ExaminationId = 0;
                        relaxedTest.PatientId = 0;
                        relaxedTest.Id = 0;
                        j++;
                        exam.Tests.Add(relaxedTest);
                    }
                    var forcedTests = forceRep.GetByExamId(examId);
                    foreach (var forcedTest in forcedTests)
                    {
                        forcedTest.ExaminationId = 0;
                        forcedTest.PatientId = 0;
                        forcedTest.Id = 0;
                        j++;
                        exam.Tests.Add(forcedTest);
                    }
                    exam.PatientId = 0;
                    exam.Patient.PatientId = 0;
                    exam.Id = 0;
                    newpat.Exams.Add(exam);
                    if(BulkDataRecievedProgress != null)
                    {
                        // Integer percentage, multiplied before dividing: with 40 tests and 10
                        // added so far, 100 * 10 / 40 = 25. It is reported once per exam, and a
                        // file with no tests reports 100 instead of dividing by zero.
                        int per = ttest > 0 ? (100 * j) / ttest : 100;
                        this.BulkDataRecievedProgress(this, per);
                        Application.DoEvents();
                    }

                }
                plist.Add(newpat);
            }

            
            // Sends 100 once more after the loop, so a subscriber receives it even when the file
            // has no exams.
            if (BulkDataRecievedProgress != null)
            {
                int per = 100;
                this.BulkDataRecievedProgress(this, per);
                Application.DoEvents();
            }

            if(MergeDataReady != null)
            {
                MergeDataReady(this, new EventArgs());
            }
        }

        /// <summary>
        /// Raises BulkDataComplete with the same list object that ExtractDb fills, so calling it
        /// before MergeDataReady passes an incomplete list.
        /// </summary>
        public void Start()
        {
            if (BulkDataComplete != null)
            {
                BulkDataComplete(this, plist);
            }
        }

        public void Stop()
        {
        }

        public event SpiroConnect.Common.EventHandler<int> BulkDataRecievedProgress;

        public event SpiroConnect.Common.EventHandler<IList<ImportedPatient>> BulkDataComplete;

        public int TotalTestsToMerge()
        {
            return TotalTests;
        }

        /// <summary>
        /// When the file validates as a SQL Server CE database, it is converted into a temporary
        /// SQLite file beside it. The original is then renamed to a ".sqlce.backup.scd" backup, and
        /// the converted file is moved into the original path.
        /// </summary>
        private void ConvertDatabaseIfSqlCe(string databaseFilePath)
        {
            var sourceDatabaseFactory = new SqlServerCeDatabaseFactory(databaseFilePath, null, rp);
            var sqlCeDatabaseValidator  = new DatabaseChecker(sourceDatabaseFactory, rp);
            var isDatabaseValid = sqlCeDatabaseValidator.DataBaseIsValid();
            if (isDatabaseValid)
            {
                var tempfilename = databaseFilePath.TrimEnd(System.IO.Path.GetExtension(databaseFilePath).ToCharArray()) + ".sqlite.temp";
                var destinationDatabaseFactory = new SqLiteDatabaseFactory(tempfilename, rp);
                var converter = new DatabaseConverter(sourceDatabaseFactory, destinationDatabaseFactory);
                converter.Convert();

                string backupFileName = sourceDatabaseFactory.DatabaseFilePath.TrimEnd(System.IO.Path.GetExtension(sourceDatabaseFactory.DatabaseFilePath).ToCharArray()) + ".sqlce.backup.scd";
                // File.Move throws if the backup name already exists, and the exception leaves the
                // constructor.
                System.IO.File.Move(sourceDatabaseFactory.DatabaseFilePath, backupFileName);

                System.IO.File.Move(destinationDatabaseFactory.DatabaseFilePath, databaseFilePath);
            }
        }

        /// <summary>
        /// Returns false only when PerformUpgrade throws, and true when no upgrade is needed or the
        /// upgrade succeeds. The backup name adds the current schema version; for example, version
        /// 3 gives "import.scd.3.bkp". An existing backup with that name is kept rather than
        /// overwritten.
        /// </summary>
        private bool CheckAndUpgradeDatabase(string databaseFilePath)
        {
            var upgradeManager = sqLiteFactory.CreateDatabaseVersionManager();
            if (upgradeManager.CheckIsUpgradeRequired())
            {
                //We must take a database backup prior to upgrading a pre-exisiing database.
                var currentDbFile = databaseFilePath;
                var currentDbVersion = upgradeManager.GetCurrentDbSchemaVersion();
                var backupFileName = databaseFilePath + "." + currentDbVersion.ToString() + ".bkp";
                if (!System.IO.File.Exists(backupFileName))
                {
                    System.IO.File.Copy(currentDbFile, backupFileName);
                }
                try
                {
                    upgradeManager.PerformUpgrade();
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
            return true;
        }

        private bool ValidateDatabase(string databasePath)
        {
            DatabaseChecker dchk = new DatabaseChecker(sqLiteFactory, rp);
            return dchk.DataBaseIsValid();
        }

        #region IDisposable

        public void Dispose()
        {
        }
        #endregion

    }
}
