/*
 * Upgrades a SQLite database file's schema to the version defined by a fixed, ordered list of SQL
 * statements, each tagged with a version number. The database's version is the highest
 * SchemaVersion row in DatabaseSchemaVersion, or 0 when that table does not exist. The software's
 * version is the largest tag in the list. PerformUpgrade takes each missing version in ascending
 * order and runs that version's statements one at a time, each on a new connection. It also runs
 * data-copy steps after versions 5 and 10, then re-reads the database version to confirm it now
 * equals the version just applied. That check passes because every version's last statement
 * inserts its own row into DatabaseSchemaVersion.
 */
#region Defines

#endregion

#region Using Statements

using System;
using System.Data.Common;
using System.Linq;
using System.Text;
using LorveTor.Common;
using SpiroConnect.Common;
using SpiroConnect.Common.DataAccess;

#endregion

namespace SpiroConnect.DataAccess.SqLite
{
	/// <summary>
	/// This defines a manager that manages the actuation of database upgrade scripts
	/// and the cataloging of the database version files
	/// </summary>
	public partial class SqLiteDatabaseVersionManager : SqLiteRepositoryBase, IDatabaseVersionManager
	{
        #region Fields

        /// <summary>
        /// Supplies the format string "DatabaseUpgradeFailed" for the two exceptions PerformUpgrade
        /// can throw. The string is formatted with the starting database version and the target
        /// software version, so it should accept two placeholders.
        /// </summary>
        private readonly IResourceProvider resourceProvider;

		/// <summary>
		/// The upgrade catalogue, grouped by version in ascending order. Within a version, array
		/// order is execution order, because PerformUpgrade filters with a LINQ where clause that
		/// keeps source order. The highest tag, 14 here, becomes the software schema version with
		/// no other change. Version 1 creates the tracking table itself, which is why a database
		/// without it counts as version 0. To add a version, append its statements with the next
		/// number and end the group with an INSERT of that number into DatabaseSchemaVersion;
		/// otherwise the check after each step throws.
		/// </summary>
		private static readonly VersionUpdateScript[] VersionUpdateScripts = new[]
		                                                                     {
		                                                                     	new VersionUpdateScript(1,
		                                                                     	                        "CREATE TABLE DatabaseSchemaVersion(" +
		                                                                     	                        "DatabaseSchemaId int IDENTITY(1,1) NOT NULL PRIMARY KEY," +
		                                                                     	                        "SchemaVersion int NOT NULL," +
		                                                                     	                        "Description nvarchar(100));"),

		                                                                     	new VersionUpdateScript(1,
		                                                                     	                        "ALTER TABLE Patient ADD PatientNumber nvarchar(25) NULL;"),

		                                                                     	new VersionUpdateScript(1,
		                                                                     	                        "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (1,'Add Database Versioning, Add Patient Number to Patient Table');"),

		                                                                     	new VersionUpdateScript(2,
		                                                                     	                        "ALTER TABLE Patient ADD Weight numeric(18,4) NULL;"),

		                                                                     	new VersionUpdateScript(2,
		                                                                     	                        "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (2,'Add Patient Weight to Patient Table');"),

                                                                             new VersionUpdateScript(3,
		                                                                     	                        "ALTER TABLE Patient ALTER COLUMN Factor numeric(18,4)"),

                                                                             new VersionUpdateScript(3,
		                                                                     	                        "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (3,'Fix incorrectly define Patient.Factor  allow decimals');"),

                                                                             new VersionUpdateScript(4,
		                                                                     	                        "ALTER TABLE Patient ADD COLUMN DateCreated datetime NULL"),

		                                                                     	new VersionUpdateScript(4,
		                                                                     	                        "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (4,'Add DateCreated Column to Patient Table');"),
                                                                                 
                                                                                //begin v5 patient fields to exam table
                                                                                new VersionUpdateScript(5,
		                                                                     	                        "ALTER TABLE Examination ADD COLUMN [Exam_FirstName] NVARCHAR(100)"),
                                                                                new VersionUpdateScript(5,
		                                                                     	                        "ALTER TABLE Examination ADD COLUMN [Exam_LastName] NVARCHAR(100)"),

		                                                                     	new VersionUpdateScript(5,
		                                                                     	                        "ALTER TABLE Examination ADD COLUMN [Exam_Gender] INT"),
                                                                                new VersionUpdateScript(5,
		                                                                     	                        "ALTER TABLE Examination ADD COLUMN [Exam_DateOfBirth] DATETIME"),

                                                                                new VersionUpdateScript(5,
		                                                                     	                        "ALTER TABLE Examination ADD COLUMN [Exam_Height] DECIMAL(18,4)"),
                                                                                new VersionUpdateScript(5,
		                                                                     	                        "ALTER TABLE Examination ADD COLUMN [Exam_EthnicOrigin] INT"),

                                                                                new VersionUpdateScript(5,
		                                                                     	                        "ALTER TABLE Examination ADD COLUMN [Exam_Factor] DECIMAL(18,4)"),

                                                                                new VersionUpdateScript(5,
		                                                                     	                        "ALTER TABLE Examination ADD COLUMN [Exam_PatientNumber] NVARCHAR(25)"),

                                                                                new VersionUpdateScript(5,
		                                                                     	                        "ALTER TABLE Examination ADD COLUMN [Exam_Weight] DECIMAL(18,4)"),

                                                                                new VersionUpdateScript(5,
		                                                                     	                        "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (5,'Replicated patient fields in the examination table');"),
                                                                                
                                                                                new VersionUpdateScript(6,
		                                                                     	                        "ALTER TABLE Patient ADD COLUMN [Smoker] INT DEFAULT 0"),
                                                                                new VersionUpdateScript(6,
		                                                                     	                        "ALTER TABLE Examination ADD COLUMN [Exam_Smoker] INT DEFAULT 0"),

                                                                                new VersionUpdateScript(6,
		                                                                     	                        "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (6,'Added smoker field to the patient and examination table');"),

                                                                                new VersionUpdateScript(7,
		                                                                     	                        "ALTER TABLE Patient ADD COLUMN [BMI] DECIMAL(18,4) DEFAULT 0"),

                                                                                new VersionUpdateScript(7,
		                                                                     	                        "ALTER TABLE Patient ADD COLUMN [BSA] DECIMAL(18,4) DEFAULT 0"),

                                                                                new VersionUpdateScript(7,
		                                                                     	                        "ALTER TABLE Examination ADD COLUMN [Exam_BMI] DECIMAL(18,4) DEFAULT 0"),
                                                                                new VersionUpdateScript(7,
		                                                                     	                        "ALTER TABLE Examination ADD COLUMN [Exam_BSA] DECIMAL(18,4) DEFAULT 0"),

                                                                                new VersionUpdateScript(7,
		                                                                     	                        "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (7,'Add BMI and BSA fields to patient and examination table');"),

                                                                                new VersionUpdateScript(8,
		                                                                     	                        "ALTER TABLE ForcedTest ADD COLUMN [UserBest] BIT DEFAULT 0"),

                                                                                new VersionUpdateScript(8,
		                                                                     	                        "ALTER TABLE RelaxedTest ADD COLUMN [UserBest] BIT DEFAULT 0"),

                                                                                new VersionUpdateScript(8,
		                                                                     	                        "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (8,'Add bit field to allow users to override best test selection');"),

                                                                                new VersionUpdateScript(9,
		                                                                     	                        "ALTER TABLE ForcedTest ADD COLUMN [Cough] BIT DEFAULT 0"),

                                                                                new VersionUpdateScript(9,
		                                                                     	                        "ALTER TABLE RelaxedTest ADD COLUMN [Cough] BIT DEFAULT 0"),

                                                                                new VersionUpdateScript(9,
		                                                                     	                        "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (9,'Add bit field to store cough detection per test');"),

                                                                                new VersionUpdateScript(10,
		                                                                     	                        "ALTER TABLE ForcedTest ADD COLUMN [PatientId] INT NULL"),
                                                                                new VersionUpdateScript(10,
		                                                                     	                        "ALTER TABLE RelaxedTest ADD COLUMN [PatientId] INT NULL"),

                                                                                new VersionUpdateScript(10,
		                                                                     	                        "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (10,'Add Patient Id to ForcedTest and RelaxedTest Tables');"),

                                                                                new VersionUpdateScript(11,
		                                                                     	                        "ALTER TABLE ForcedTest ADD COLUMN [NoAlgorithmFVC] numeric (12,5) NULL"),
                                                                                new VersionUpdateScript(11,
		                                                                     	                        "ALTER TABLE ForcedTest ADD COLUMN [PulseData] BLOB NULL"),

                                                                                new VersionUpdateScript(11,
		                                                                     	                        "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (11,'Add NoAlgorithmFVC and PulseData to ForcedTest Table');"),

                                                                                new VersionUpdateScript(12,
		                                                                     	                        "ALTER TABLE ForcedTest ADD COLUMN [TimeToPEF] numeric (12,5) NULL"),
                                                                                new VersionUpdateScript(12,
		                                                                     	                        "ALTER TABLE ForcedTest ADD COLUMN [PrevMIF] numeric (12,5) NULL"),

                                                                                new VersionUpdateScript(12,
		                                                                     	                        "ALTER TABLE RelaxedTest ADD COLUMN [TidalUnstable] BIT DEFAULT 0"),

                                                                                new VersionUpdateScript(12,
		                                                                     	                        "ALTER TABLE ForcedTest ADD COLUMN [PlateauDetected] BIT DEFAULT 0"),
                                                                                new VersionUpdateScript(12,
		                                                                     	                        "ALTER TABLE RelaxedTest ADD COLUMN [PlateauDetected] BIT DEFAULT 0"),

                                                                                new VersionUpdateScript(12,
		                                                                     	                        "ALTER TABLE ForcedTest ADD COLUMN [LoopStartTime] numeric (12,5) NULL"),
                                                                                new VersionUpdateScript(12,
		                                                                     	                        "ALTER TABLE ForcedTest ADD COLUMN [HesitationTime] numeric (12,5) NULL"),

                                                                                new VersionUpdateScript(12,
		                                                                     	                        "ALTER TABLE ForcedTest ADD COLUMN [FirmwareVersion] NVARCHAR(10)"),
                                                                                new VersionUpdateScript(12,
		                                                                     	                        "ALTER TABLE RelaxedTest ADD COLUMN [FirmwareVersion] NVARCHAR(10)"),

                                                                                new VersionUpdateScript(12,
		                                                                     	                        "ALTER TABLE ForcedTest ADD COLUMN [UnitSN] NVARCHAR(16)"),
                                                                                new VersionUpdateScript(12,
		                                                                     	                        "ALTER TABLE RelaxedTest ADD COLUMN [UnitSN] NVARCHAR(16)"),

                                                                                new VersionUpdateScript(12,
		                                                                     	                        "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (12,'Add TimeToPEF, PrevMIF, PlateauDetected, LoopStartTime, HesitationTime, FirmwareVersion, UnitSN to ForcedTest Table, add TidalUnstable, PlateauDetected, FirmwareVersion, UnitSN to RelaxedTest Table.');"),

                                                                                new VersionUpdateScript(13,
		                                                                     	                        "ALTER TABLE ForcedTest ADD COLUMN [ForceGoodQuality] BIT DEFAULT 0"),
                                                                                new VersionUpdateScript(13,
		                                                                     	                        "ALTER TABLE RelaxedTest ADD COLUMN [ForceGoodQuality] BIT DEFAULT 0"),

                                                                                new VersionUpdateScript(13,
		                                                                     	                        "ALTER TABLE ForcedTest ADD COLUMN [Excluded] BIT DEFAULT 0"),
                                                                                new VersionUpdateScript(13,
		                                                                     	                        "ALTER TABLE RelaxedTest ADD COLUMN [Excluded] BIT DEFAULT 0"),

                                                                                new VersionUpdateScript(13,
		                                                                     	                        "ALTER TABLE Examination ADD COLUMN [ArtiQQCBaseReport] BLOB NULL"),
                                                                                new VersionUpdateScript(13,
		                                                                     	                        "ALTER TABLE Examination ADD COLUMN [ArtiQQCPostReport] BLOB NULL"),
                                                                                new VersionUpdateScript(13,
		                                                                     	                        "ALTER TABLE Examination ADD COLUMN [ArtiQPFTReport] BLOB NULL"),

                                                                                new VersionUpdateScript(13,
		                                                                     	                        "ALTER TABLE Patient ADD COLUMN [PackYears] INT DEFAULT 0"),
                                                                                new VersionUpdateScript(13,
		                                                                     	                        "ALTER TABLE Examination ADD COLUMN [Exam_PackYears] INT DEFAULT 0"),

                                                                                new VersionUpdateScript(13,
		                                                                     	                        "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (13,'Add ForceGoodQuality to ForcedTest and RelaxedTest tables, add Excluded to ForcedTest and RelaxedTest tables, add ArtiQQCBaseReport, ArtiQQCPostReport and ArtiQPFTReport blob data to Examination table, PackYears to Patient and Examination tables');"),

                                                                                new VersionUpdateScript(14,
		                                                                     	                        "ALTER TABLE ForcedTest ADD COLUMN [DongleMAC] NVARCHAR(16)"),
                                                                                new VersionUpdateScript(14,
                                                                                    "ALTER TABLE RelaxedTest ADD COLUMN [DongleMAC] NVARCHAR(16)"),
                                                                                new VersionUpdateScript(14,
		                                                                     	                        "INSERT INTO [DatabaseSchemaVersion]([SchemaVersion] ,[Description]) VALUES (14,'Add DongleMAC to ForcedTest and RelaxedTest tables');")
		                                                                     };

        #endregion


        #region Ctor()

        #endregion


        #region Private Fields

	    /// <summary>
	    /// Name looked up in sqlite_master by VersionTableExists; it must match the table created
	    /// by the first version-1 statement. The MAX query in GetDatabaseSchemaVersion spells the
	    /// table name out separately, so both places must change together.
	    /// </summary>
	    private const string TableName = "DatabaseSchemaVersion";
        #endregion

        #region Properties

        #endregion


        #region Dispose()

        #endregion


        #region Public Methods

		/// <summary>
		/// The file path goes only to the base constructor. resourceProvider is stored for
		/// formatting upgrade failure messages.
		/// </summary>
		public SqLiteDatabaseVersionManager(string databaseFilePath, IResourceProvider resourceProvider)
            : base(databaseFilePath)
        {
            this.resourceProvider = resourceProvider;
		}

		/// <summary>
		/// Public entry to the recorded version: 0 when the tracking table is missing, otherwise
		/// the highest SchemaVersion stored.
		/// </summary>
		public uint GetCurrentDbSchemaVersion()
		{
		    return GetDatabaseSchemaVersion();
		}

        /// <summary>
        /// Compares the recorded database version with the highest tag in the script list. For
        /// example, database 12 and software 14 gives true. Equal versions give false, and so does
        /// a database ahead of the software, such as 15 against 14.
        /// </summary>
        public bool CheckIsUpgradeRequired()
        {
            // Each read of the database version opens two connections: one for the table-existence
            // check and one for the MAX query.
            var databaseSchemaVersion = GetDatabaseSchemaVersion();
            // The current schema version of the software
            var softwareSchemaVersion = GetSoftwareSchemaVersion();

            return databaseSchemaVersion < softwareSchemaVersion;
        }

        /// <summary>
        /// Applies every version above the recorded one, up to the software version. When the two
        /// are equal, or the database is ahead, the loop body never runs and nothing happens. No
        /// transaction spans the steps. After a failure, versions already completed stay recorded,
        /// and statements already run for the failing version are not undone. A later call restarts
        /// that version from its first statement.
        /// </summary>
        public void PerformUpgrade()
        {
            // current database version
            var databaseVersion = GetDatabaseSchemaVersion();
            // The current schema version of the software
            var softwareVersion = GetSoftwareSchemaVersion();


            // databaseVersion is read once before the loop, so error messages always report the
            // range the call started with. Example: database 3 and software 14 gives i = 4, 5, …,
            // 14 in turn.
            for (uint i = databaseVersion + 1; i <= softwareVersion; i++)
            {

                // Selects the statements tagged with the current version, in array order. A
                // version with no statements runs nothing here, and the check after the step then
                // throws.
                var scriptsToRun = from o in VersionUpdateScripts
                                   where o.Version == i
                                   select o;

                foreach (var script in scriptsToRun)
                {
                    // Any failure in a statement is rethrown with the localized message and the
                    // original as the inner exception. The remaining statements and versions are
                    // skipped.
                    try
                    {

                        RunUpgradeScript(script);


                    }

                    catch (Exception ex)
                    {
                        // Arguments are the starting database version and the target software
                        // version, not the version being applied when the failure happened.
                        throw new Exception(string.Format(resourceProvider.GetString("DatabaseUpgradeFailed"), databaseVersion, softwareVersion), ex);
                    }
                }

                // handle patient copy here
                if (i == 5)
                {
                    // Runs only after every version-5 statement has succeeded, so the Exam_
                    // columns added in that group exist before the copy.
                    PerformPatientCopy();
                }

                if (i == 10)
                {
                    // Needs the PatientId columns that the version-10 statements just added, so it
                    // has to run here, after them. A database already at version 10 or later never
                    // runs it again.
                    CopyPatientIdToTests();
                }

                // Re-reads MAX(SchemaVersion). It equals i only if this version's closing INSERT
                // ran, which confirms the step was recorded before the next one starts. This
                // exception carries no inner exception.
                if (GetDatabaseSchemaVersion() != i)
                {
                    throw new Exception(string.Format(resourceProvider.GetString("DatabaseUpgradeFailed"), databaseVersion, softwareVersion));
                }
            }
        }

        // This is use to copy the PatientId from the examination table to the RelaxedTest and ForcedTest tables.
        private void CopyPatientIdToTests()
        {
            // open connection to database
            using (var connection = this.CreateConnection())
            {
                // The select and every update share this one connection, which stays open while
                // the reader is being consumed.
                connection.Open();
                // retrieve data
                var selectCommand = connection.CreateCommand();
                // Reads every examination. When an examination's PatientId is NULL, the reader
                // returns DBNull.Value, which is passed on as the parameter value, so the matching
                // tests' PatientId stays NULL.
                selectCommand.CommandText = "SELECT ExaminationId,PatientId from Examination";
                var selectResult = selectCommand.ExecuteReader();

                // For each examination row, two updates run: one on RelaxedTest and one on
                // ForcedTest. Tests whose ExaminationId matches no examination keep the NULL that
                // version 10 gave the new column.
                while (selectResult.Read())
                {
                    // for each PatientId update the tests
                    // build the update command for the patient
                    Console.WriteLine(selectResult["PatientId"] + "-" + selectResult["ExaminationId"]);
                    // A new command is created for each table and row, so parameters from the
                    // previous update never carry over.
                    using (var selectSingleCommand = connection.CreateCommand())
                    {
                        selectSingleCommand.CommandText = " UPDATE [RelaxedTest] SET [PatientId] = @PatientId WHERE ExaminationId = @ExaminationId";
                        AddParameter(selectSingleCommand, "@PatientId", selectResult["PatientId"]);
                        AddParameter(selectSingleCommand, "@ExaminationId", selectResult["ExaminationId"]);
                        selectSingleCommand.ExecuteNonQuery();
                    }

                    using (var selectSingleCommand = connection.CreateCommand())
                    {
                        selectSingleCommand.CommandText = " UPDATE [ForcedTest] SET [PatientId] = @PatientId WHERE ExaminationId = @ExaminationId";
                        AddParameter(selectSingleCommand, "@PatientId", selectResult["PatientId"]);
                        AddParameter(selectSingleCommand, "@ExaminationId", selectResult["ExaminationId"]);
                        selectSingleCommand.ExecuteNonQuery();
                    }
                }

                connection.Close();
            }
        }

        // Adds a parameter created by the command's own provider.
        private static void AddParameter(DbCommand command, string name, object value)
        {
            // The parameter comes from the command itself, so its type matches whichever provider
            // created the command. The name must match the placeholder in CommandText exactly,
            // e.g. "@PatientId".
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

	    /// <summary>
	    /// Finds the recorded schema version in two stages: an existence check on the tracking
	    /// table, then a MAX over its SchemaVersion column.
	    /// </summary>
	    private uint GetDatabaseSchemaVersion()
		{
            // check table exists
            if (!VersionTableExists())
            {
                // 0 means the database has no versioning yet. PerformUpgrade then starts at
                // version 1, whose first statement creates this table.
                return 0;
            }

			long result;
			using (var connection = this.CreateConnection())
			{
				connection.Open();
				using (var command = connection.CreateCommand())
				{
					command.CommandText = string.Format("SELECT MAX(SchemaVersion) FROM DatabaseSchemaVersion;");
					// The cast to long requires the scalar to come back boxed as a 64-bit integer,
					// which is how the SQLite provider returns integer results.
					result = (long)command.ExecuteScalar();
				}
				connection.Close();
			}

			// Narrowed to uint so it can be compared directly with the software version and the
			// loop counter in PerformUpgrade.
			return (uint)result;
		}

		/// <summary>
		/// Derived from the list, not stored anywhere, so appending a higher-numbered group raises
		/// the target automatically. With the list as shown, this returns 14.
		/// </summary>
		private uint GetSoftwareSchemaVersion()
		{
			return VersionUpdateScripts.Max(o => o.Version);
		}

		/// <summary>
		/// Asks sqlite_master, SQLite's catalogue of schema objects, how many tables carry
		/// TableName. The count is 1 when the table exists and 0 otherwise. The comparison with
		/// name is case-sensitive under SQLite's default collation.
		/// </summary>
		private bool VersionTableExists()
	    {
	        bool result;
	        using (var connection = this.CreateConnection())
	        {
	            connection.Open();
	            using (var command = connection.CreateCommand())
	            {
                    // The only value formatted into the SQL text is the TableName constant.
                    command.CommandText = String.Format("SELECT COUNT(name) FROM sqlite_master WHERE type = 'table' and name = '{0}'", TableName);
	                result = (long)command.ExecuteScalar() != 0;
	            }
                connection.Close();
	        }
	
	        return result;
	    }

	    /// <summary>
	    /// Runs one catalogue statement on its own new connection. Under SQLite autocommit, each
	    /// statement is committed as soon as it finishes, independently of the others in the same
	    /// version.
	    /// </summary>
	    private void RunUpgradeScript(VersionUpdateScript script)
		{
			using (var connection = this.CreateConnection())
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

        #endregion
	}

}
