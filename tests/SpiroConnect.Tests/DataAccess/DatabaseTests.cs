/*
 * Tests opening, upgrading and anonymising the SQLite database from TempDatabase, reading the file
 * back through raw SQL. Dump and Execute each open their own connection, so they see what the
 * repositories have written. The upgrade test strips a current database back to version 4 by
 * dropping every column later scripts add. It then checks that the upgrade restores the same
 * columns and copies the patient into the examination. The anonymisation test checks that names
 * and numbers are gone, while birth date, height and gender survive.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using SpiroConnect.DataAccess;
using SpiroConnect.DataAccess.SqLite;
using Xunit;

namespace SpiroConnect.Tests.DataAccess
{
    /// <summary>
    /// Opening and upgrading an existing database (J06) and anonymising (J07).
    /// </summary>
    public class DatabaseTests : TempDatabase
    {
        /// <summary>
        /// Each row becomes its values, each followed by '|', ending in '\n'; for example, a row
        /// ('a', 1) gives "a|1|\n". No rows give "", and a DBNull value adds nothing before its
        /// '|'.
        /// </summary>
        internal static string Dump(string databasePath, string sql)
        {
            var text = new StringBuilder();
            using (var connection = new SQLiteConnection("Data Source=" + databasePath))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                                text.Append(reader[i]).Append('|');
                            text.Append('\n');
                        }
                    }
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Callers pass several statements separated by semicolons in one string, and all of them
        /// run.
        /// </summary>
        internal static void Execute(string databasePath, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + databasePath))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }
        }

        internal const string SchemaQuery = "SELECT type, name, sql FROM sqlite_master ORDER BY name";

        /// <summary>Columns the upgrade scripts of versions 5 to 14 add.</summary>
        private static readonly Dictionary<string, string> ColumnsAfterVersion4 = new Dictionary<string, string>
        {
            { "Patient", "Smoker BMI BSA PackYears" },
            { "Examination", "Exam_FirstName Exam_LastName Exam_Gender Exam_DateOfBirth Exam_Height Exam_EthnicOrigin Exam_Factor Exam_PatientNumber " +
                             "Exam_Weight Exam_Smoker Exam_BMI Exam_BSA ArtiQQCBaseReport ArtiQQCPostReport ArtiQPFTReport Exam_PackYears" },
            { "ForcedTest", "UserBest Cough PatientId NoAlgorithmFVC PulseData TimeToPEF PrevMIF PlateauDetected LoopStartTime HesitationTime " +
                            "FirmwareVersion UnitSN ForceGoodQuality Excluded DongleMAC" },
            { "RelaxedTest", "UserBest Cough PatientId TidalUnstable PlateauDetected FirmwareVersion UnitSN ForceGoodQuality Excluded DongleMAC" }
        };

        /// <summary>
        /// Gives one line per column and ';' between tables, in dictionary order. Comparing two
        /// results therefore checks both the names and the order of the columns.
        /// </summary>
        private static string Columns(string databasePath) =>
            string.Join(";", ColumnsAfterVersion4.Keys.Select(table => Dump(databasePath, "SELECT name FROM pragma_table_info('" + table + "')")));

        [Fact]
        public void ExistingVersion4DatabaseIsCheckedAndUpgradedWithItsPatientCopiedIntoTheExaminations()
        {
            // Taken from the fresh current-version database, before any column is dropped.
            var template = Columns(DatabasePath);
            // A database of schema version 4 holding a patient with an examination and a blow.
            foreach (var table in ColumnsAfterVersion4)
                foreach (var column in table.Value.Split(' '))
                    Execute(DatabasePath, "ALTER TABLE " + table.Key + " DROP COLUMN " + column);
            // Replacing the version row makes the manager see version 4. last_insert_rowid links
            // the patient to the examination and the examination to the blow.
            Execute(DatabasePath, "DELETE FROM DatabaseSchemaVersion; INSERT INTO DatabaseSchemaVersion(SchemaVersion, Description) VALUES (4, 'v4');" +
                                  "INSERT INTO Patient(FirstName, LastName, Gender, DateOfBirth, Height, EthnicOrigin, Factor, PatientNumber, Weight) " +
                                  "VALUES ('Anna', 'Smith', 1, '1970-03-15 00:00:00', 165.5, 2, 1, 'P-4', 60);" +
                                  "INSERT INTO Examination(PatientId, DateTime, Archive) VALUES (last_insert_rowid(), '2012-05-06 10:30:00', 0);" +
                                  "INSERT INTO ForcedTest(ExaminationId, DateTime, Stage, Archive, Fev1, Fvc, Ev) VALUES (last_insert_rowid(), '2012-05-06 10:31:00', 0, 0, 2.5, 3.2, 0.1);");

            // Start-up: validate, then upgrade when the database is behind the software.
            var versionManager = Factory.CreateDatabaseVersionManager();
            // The database is validated before the upgrade, as on start-up.
            Assert.True(new DatabaseChecker(Factory, Resources).DataBaseIsValid());
            Assert.True(versionManager.CheckIsUpgradeRequired());
            versionManager.PerformUpgrade();

            Assert.Equal(14u, versionManager.GetCurrentDbSchemaVersion());
            // Equal text means the upgrade scripts rebuild exactly the columns the fresh schema
            // has, in the same order.
            Assert.Equal(template, Columns(DatabasePath));
            var patient = Factory.CreatePatientRepository().GetByPatientNumber("P-4");
            var exam = Factory.CreateExaminationRepository().GetByPatientId(patient.PatientId).Single();
            Assert.Equal(new[] { "Anna", "Smith", "P-4" }, new[] { exam.Patient.FirstName, exam.Patient.LastName, exam.Patient.PatientNumber });
            Assert.Equal(new DateTime(1970, 3, 15), exam.Patient.DateOfBirth);
            // The EthnicOrigin value 2 stored in the version-4 row reads back as NonCaucasian.
            Assert.Equal(EthnicOrigin.NonCaucasian, exam.Patient.EthnicOrigin);
            // The upgrade fills the blow's PatientId from its examination's patient.
            Assert.Equal(patient.PatientId, Factory.CreateForcedTestRepository().GetByExamId(exam.Id).Single().PatientId);
        }

        [Fact]
        public void AnonymisedDatabaseKeepsNoNameOrNumberButKeepsWhatPredictedValuesNeed()
        {
            var patients = Factory.CreatePatientRepository();
            var examinations = Factory.CreateExaminationRepository();
            foreach (var patient in new[] { NewPatient("Anna", "Smith", "P-1001"), NewPatient("Bert", "Jones", "P-1002") })
            {
                patients.Add(patient);
                // ExamPatient gives the examination its own copy of name and number, which
                // anonymising must clear as well.
                examinations.Add(new SpirometryExamination
                {
                    PatientId = patient.PatientId, DateTime = new DateTime(2024, 5, 6, 10, 30, 0),
                    Patient = new ExamPatient(new DateTime(2024, 5, 6), patient)
                });
            }

            Factory.CreateDatabaseVersionManager().AnonymiseDatabase();

            // Both tables are dumped as text, so one substring search covers every column.
            var everything = Dump(DatabasePath, "SELECT * FROM Patient") + Dump(DatabasePath, "SELECT * FROM Examination");
            foreach (var identifying in new[] { "Anna", "Smith", "P-1001", "Bert", "Jones", "P-1002" })
                Assert.DoesNotContain(identifying, everything);
            var all = patients.GetAll();
            // After anonymising, the two patients still have distinct last names.
            Assert.Equal(2, all.Select(p => p.LastName).Distinct().Count());
            var first = all.First();
            Assert.Equal(new DateTime(1970, 3, 15), first.DateOfBirth);
            Assert.Equal(165.5f, first.Height);
            Assert.Equal(Gender.Female, first.Gender);
            var examPatient = examinations.GetByPatientId(first.PatientId).Single().Patient;
            // The examination's copy carries the same replacement name and number as the patient
            // row.
            Assert.Equal(first.LastName, examPatient.LastName);
            Assert.Equal(first.PatientNumber, examPatient.PatientNumber);
        }
    }
}
