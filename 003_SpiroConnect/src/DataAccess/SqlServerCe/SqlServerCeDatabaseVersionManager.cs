/*
 * Brings an SQL Server Compact database file up to the schema the code expects. The stored version
 * is the highest SchemaVersion in the DatabaseSchemaVersion table, or 0 when that table is absent.
 * The software version is the highest version in the script array. PerformUpgrade walks every
 * version between the two, runs that version's scripts in array order, runs the data copy tied to
 * versions 5 and 10, and then reads the stored version again to confirm the step recorded itself.
 * Every query and script opens its own connection from the base class, so calls share no state
 * beyond the database file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Linq;
using LorveTor.Common;
using SpiroConnect.Common.DataAccess;

namespace SpiroConnect.DataAccess.SqlServerCe
{
    public class SqlServerCeDatabaseVersionManager : SqlServerCeRepositoryBase, IDatabaseVersionManager
    {
        /// <summary>
        /// Supplies the format string for upgrade failures. The "DatabaseUpgradeFailed" text
        /// receives the starting database version as {0} and the target software version as {1}.
        /// </summary>
        private readonly IResourceProvider resourceProvider;

        /// <summary>
        /// Ordered upgrade steps, grouped by version number. Each group includes an INSERT that
        /// records its version, and PerformUpgrade relies on it: after a version's scripts run,
        /// MAX(SchemaVersion) must equal that version. A new version therefore needs such an insert
        /// and the next free number, because a number with no rows here is still visited and then
        /// fails the check. Version 1 must create the table before inserting into it. The highest
        /// number here is the software version, currently 10.
        /// </summary>
        private static readonly VersionUpdateScript[] VersionUpdateScripts =
        {
            new VersionUpdateScript(1, "CREATE TABLE DatabaseSchemaVersion(DatabaseSchemaId int IDENTITY(1,1) NOT NULL PRIMARY KEY,SchemaVersion int NOT NULL,Description nvarchar(100));"),
            new VersionUpdateScript(1, "ALTER TABLE Patient ADD PatientNumber nvarchar(25) NULL;"),
            new VersionUpdateScript(1, "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (1,'Add Database Versioning, Add Patient Number to Patient Table');"),
            new VersionUpdateScript(2, "ALTER TABLE Patient ADD Weight numeric(18,4) NULL;"),
            new VersionUpdateScript(2, "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (2,'Add Patient Weight to Patient Table');"),
            new VersionUpdateScript(3, "ALTER TABLE Patient ALTER COLUMN Factor numeric(18,4)"),
            new VersionUpdateScript(3, "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (3,'Fix incorrectly define Patient.Factor  allow decimals');"),
            new VersionUpdateScript(4, "ALTER TABLE Patient ADD COLUMN DateCreated datetime NULL"),
            new VersionUpdateScript(4, "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (4,'Add DateCreated Column to Patient Table');"),
            new VersionUpdateScript(5, "ALTER TABLE Examination ADD COLUMN [Exam_FirstName] NVARCHAR(100)"),
            new VersionUpdateScript(5, "ALTER TABLE Examination ADD COLUMN [Exam_LastName] NVARCHAR(100)"),
            new VersionUpdateScript(5, "ALTER TABLE Examination ADD COLUMN [Exam_Gender] INT"),
            new VersionUpdateScript(5, "ALTER TABLE Examination ADD COLUMN [Exam_DateOfBirth] DATETIME"),
            new VersionUpdateScript(5, "ALTER TABLE Examination ADD COLUMN [Exam_Height] DECIMAL(18,4)"),
            new VersionUpdateScript(5, "ALTER TABLE Examination ADD COLUMN [Exam_EthnicOrigin] INT"),
            new VersionUpdateScript(5, "ALTER TABLE Examination ADD COLUMN [Exam_Factor] DECIMAL(18,4)"),
            new VersionUpdateScript(5, "ALTER TABLE Examination ADD COLUMN [Exam_PatientNumber] NVARCHAR(25)"),
            new VersionUpdateScript(5, "ALTER TABLE Examination ADD COLUMN [Exam_Weight] DECIMAL(18,4)"),
            new VersionUpdateScript(5, "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (5,'Replicated patient fields in the examination table');"),
            new VersionUpdateScript(6, "ALTER TABLE Patient ADD COLUMN [Smoker] INT DEFAULT 0"),
            new VersionUpdateScript(6, "ALTER TABLE Examination ADD COLUMN [Exam_Smoker] INT DEFAULT 0"),
            new VersionUpdateScript(6, "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (6,'Added smoker field to the patient and examination table');"),
            new VersionUpdateScript(7, "ALTER TABLE Patient ADD COLUMN [BMI] DECIMAL(18,4) DEFAULT 0"),
            new VersionUpdateScript(7, "ALTER TABLE Patient ADD COLUMN [BSA] DECIMAL(18,4) DEFAULT 0"),
            new VersionUpdateScript(7, "ALTER TABLE Examination ADD COLUMN [Exam_BMI] DECIMAL(18,4) DEFAULT 0"),
            new VersionUpdateScript(7, "ALTER TABLE Examination ADD COLUMN [Exam_BSA] DECIMAL(18,4) DEFAULT 0"),
            new VersionUpdateScript(7, "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (7,'Add BMI and BSA fields to patient and examination table');"),
            new VersionUpdateScript(8, "ALTER TABLE ForcedTest ADD COLUMN [UserBest] BIT DEFAULT 0"),
            new VersionUpdateScript(8, "ALTER TABLE RelaxedTest ADD COLUMN [UserBest] BIT DEFAULT 0"),
            new VersionUpdateScript(8, "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (8,'Add bit field to allow users to override best test selection');"),
            new VersionUpdateScript(9, "ALTER TABLE ForcedTest ADD COLUMN [Cough] BIT DEFAULT 0"),
            new VersionUpdateScript(9, "ALTER TABLE RelaxedTest ADD COLUMN [Cough] BIT DEFAULT 0"),
            new VersionUpdateScript(9, "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (9,'Add bit field to store cough detection per test');"),
            new VersionUpdateScript(10, "ALTER TABLE ForcedTest ADD COLUMN [PatientId] INT NULL"),
            new VersionUpdateScript(10, "ALTER TABLE RelaxedTest ADD COLUMN [PatientId] INT NULL"),
            new VersionUpdateScript(10, "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (10,'Add Patient Id to ForcedTest and RelaxedTest Tables');")
        };

        /// <summary>
        /// Name of the version table, shared by the existence check and the MAX query.
        /// </summary>
        private const string TableName = "DatabaseSchemaVersion";

        public SqlServerCeDatabaseVersionManager(string databaseFilePath, IResourceProvider resourceProvider) : base(databaseFilePath)
        {
            this.resourceProvider = resourceProvider;
        }

        /// <summary>
        /// Returns 0 for a database that predates versioning, since it has no version table yet.
        /// </summary>
        public uint GetCurrentDbSchemaVersion()
        {
            return GetDatabaseSchemaVersion();
        }

        /// <summary>
        /// True only when the stored version is lower, so a database already at or above the
        /// highest script version needs nothing. Example: stored 7 with scripts up to 10 returns
        /// true.
        /// </summary>
        public bool CheckIsUpgradeRequired()
        {
            var dbSchemaVersion = GetDatabaseSchemaVersion();
            var swSchemaVersion = GetSoftwareSchemaVersion();
            return dbSchemaVersion < swSchemaVersion;
        }

        public void AnonymiseDatabase()
        {
        }

        public void PerformUpgrade()
        {
            var dbSchemaVersion = GetDatabaseSchemaVersion();
            var swSchemaVersion = GetSoftwareSchemaVersion();
            // Versions are applied one at a time, starting after the stored version. Example:
            // stored 3 with software 10 runs versions 4 through 10. Stored 0 starts at 1, whose
            // first script creates the version table.
            for (var i = dbSchemaVersion + 1; i <= swSchemaVersion; i++)
            {
                // Scripts of one version run in array order, each on its own connection and with
                // no shared transaction. If one fails, the scripts that ran before it stay
                // applied.
                foreach (var script in VersionUpdateScripts.Where(o => o.Version == i))
                {
                    try
                    {
                        RunUpgradeScript(script);
                    }
                    catch (Exception ex)
                    {
                        // The message reports the versions the upgrade started from and aimed at,
                        // not the version that failed. The original exception is kept as the inner
                        // exception.
                        throw new Exception(string.Format(resourceProvider.GetString("DatabaseUpgradeFailed"), dbSchemaVersion, swSchemaVersion), ex);
                    }
                }

                // The patient copy runs after all version 5 scripts because it writes into the
                // Exam_ columns those scripts add.
                if (i == 5)
                {
                    PerformPatientCopy();
                }
                
                
                // The PatientId copy likewise needs the PatientId columns that the version 10
                // scripts add to ForcedTest and RelaxedTest.
                if (i == 10)
                {
                    CopyPatientIdToTests();
                }
                

                // Confirms the step by reading MAX(SchemaVersion) again. If that version's INSERT
                // did not run, the upgrade stops here instead of moving on to the next version.
                if (GetDatabaseSchemaVersion() != i)
                {
                    throw new Exception(string.Format(resourceProvider.GetString("DatabaseUpgradeFailed"), dbSchemaVersion, swSchemaVersion));
                }
            }
        }


        /// <summary>
        /// Fills the PatientId column of both test tables from the examination each test belongs
        /// to. For every Examination row, every RelaxedTest and ForcedTest row with the same
        /// ExaminationId gets that examination's PatientId. Tests whose ExaminationId matches no
        /// examination keep their current PatientId.
        /// </summary>
        private  void CopyPatientIdToTests()
        {
            using (var connection = CreateConnection())
            {
               connection.Open();
                var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT ExaminationId,PatientId from Examination";
                // The reader stays open while the update commands run on the same connection, so
                // each examination is handled as soon as it is read.
                var rdr = cmd.ExecuteReader();

                while (rdr.Read())
                {
                    // Writes each PatientId-ExaminationId pair to the console as it is processed.
                    Console.WriteLine(rdr["PatientId"] + "-" + rdr["ExaminationId"]);

                    using (var updateCommand = connection.CreateCommand())
                    {
                        updateCommand.CommandText = " UPDATE [RelaxedTest] SET [PatientId] = @PatientId WHERE ExaminationId = @ExaminationId";
                        updateCommand.Parameters.Add(new SqlCeParameter("@PatientId", rdr["PatientId"]));
                        updateCommand.Parameters.Add(new SqlCeParameter("@ExaminationId", rdr["ExaminationId"]));
                        updateCommand.ExecuteNonQuery();
                    }

                    using (var updateCommand = connection.CreateCommand())
                    {
                        updateCommand.CommandText = " UPDATE [ForcedTest] SET [PatientId] = @PatientId WHERE ExaminationId = @ExaminationId";
                        updateCommand.Parameters.Add(new SqlCeParameter("@PatientId", rdr["PatientId"]));
                        updateCommand.Parameters.Add(new SqlCeParameter("@ExaminationId", rdr["ExaminationId"]));
                        updateCommand.ExecuteNonQuery();
                    }
                }
                connection.Close();
            }
        }

        /// <summary>
        /// Yields 0 when the version table is missing, and otherwise the highest recorded
        /// SchemaVersion, so older rows in the table do not affect the result. Example: rows for 1,
        /// 2 and 3 give 3.
        /// </summary>
        private uint GetDatabaseSchemaVersion()
        {
            if (!VersionTableExists())
            {
                return 0;
            }

            int databaseSchemaVersion;
            using (var connection = CreateConnection())
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = string.Format("SELECT MAX(SchemaVersion) FROM {0};", TableName);
                    databaseSchemaVersion = (int)command.ExecuteScalar();
                }

                connection.Close();
            }

            return (uint)databaseSchemaVersion;
        }
        
        /// <summary>
        /// The target version is the highest version number in the script array, so appending
        /// scripts with a new number raises it.
        /// </summary>
        private uint GetSoftwareSchemaVersion()
        {
            return VersionUpdateScripts.Max(o => o.Version);
        }

        /// <summary>
        /// Looks up the schema catalog for a table with the version table's name. The count is
        /// non-zero only when that table exists.
        /// </summary>
        private bool VersionTableExists()
        {
            bool exists;
            using (var connection = CreateConnection())
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = string
                            .Format("SELECT COUNT(TABLE_NAME) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '{0}'",
                                TableName);
                    exists = (int)command.ExecuteScalar() != 0;
                }

                connection.Close();
            }

            return exists;
        }

        /// <summary>
        /// Executes one script as a single non-query command on its own connection. Exceptions
        /// propagate to PerformUpgrade, which wraps them.
        /// </summary>
        private void RunUpgradeScript(VersionUpdateScript script)
        {
            using (var connection = CreateConnection())
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = script.UpgradeScript;
                    command.ExecuteNonQuery();
                }

                connection.Close();
            }
        }

        /// <summary>
        /// Copies nine patient fields into the matching Exam_ columns of every examination of that
        /// patient, matching Examination.patientid to Patient.Id. A patient with no examinations
        /// changes nothing.
        /// </summary>
        private void PerformPatientCopy()
        {
            using (var connection = CreateConnection())
            {
                connection.Open();
                var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT patient.* from patient";
                var rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    var updateCommand = connection.CreateCommand();
                    updateCommand.CommandText =
                        "UPDATE examination set Exam_FirstName = @FirstName,Exam_LastName = @LastName, Exam_Gender = @Gender, Exam_DateOfBirth = @DateOfBirth, Exam_Height = @Height, Exam_EthnicOrigin = @EthnicOrigin, Exam_Factor = @Factor, Exam_PatientNumber = @PatientNumber, Exam_Weight = @Weight where patientid = @patientid";
                    // Parameter values come straight from the current patient row. @patientid
                    // takes the patient's Id column, which selects the examinations to update.
                    updateCommand.Parameters.AddRange(new DbParameter[]
                    {
                        CreateParameter("@FirstName", rdr["FirstName"]),
                        CreateParameter("@LastName", rdr["LastName"]),
                        CreateParameter("@Gender", rdr["Gender"]),
                        CreateParameter("@DateOfBirth", rdr["DateOfBirth"]),
                        CreateParameter("@Height", rdr["Height"]),
                        CreateParameter("@EthnicOrigin", rdr["EthnicOrigin"]),
                        CreateParameter("@Factor", rdr["Factor"]),
                        CreateParameter("@PatientNumber", rdr["PatientNumber"]),
                        CreateParameter("@Weight", rdr["Weight"]),
                        CreateParameter("@patientid", rdr["Id"])
                    });

                    updateCommand.ExecuteNonQuery();
                    updateCommand.Dispose();
                }

                connection.Close();
            }
        }
    }
}
