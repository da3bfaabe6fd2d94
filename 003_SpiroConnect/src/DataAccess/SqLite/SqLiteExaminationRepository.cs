/*
 * Stores and loads spirometry examinations in the SQLite Examination table. The constructor reads
 * the normal-value set from the settings file, and ReadAsEntity later uses it to build each
 * examination's Patient. The query methods open a connection, run a parameterised SELECT and turn
 * each row into an entity with ReadAsEntity or ReadSummaryAsEntity. Add and Modify fill a
 * DataTable through a data adapter, copy entity values into its row with WriteAsEntity, and let a
 * command builder generate the INSERT or UPDATE that pushes the row back. The summary queries also
 * read the ForcedTest and RelaxedTest tables to count each examination's tests.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;


using LorveTor.Business;
using LorveTor.Business.Spirometry;
using SpiroConnect.Common.Settings;
using SpiroConnect.Common.DataAccess;
using LorveTor.Common.Xml;

namespace SpiroConnect.DataAccess.SqLite
{
    public class SqLiteExaminationRepository : SqLiteRepositoryBase, IExaminationRepository
    {
        private const string TableName = "Examination";
        private const string AllFields = "*";
        private const string PrimaryKeyField = "ExaminationId";

        /// <summary>
        /// Set once in the constructor from the settings file, and passed to every Patient that
        /// ReadAsEntity creates, so all examinations loaded by one repository instance share the
        /// same normal-value set.
        /// </summary>
        private NormalValueSetType normalValueSetting;


        /// <summary>
        /// The settings file is loaded here, before any query runs, so every later read has the
        /// normal-value set ready. A settings file that is missing or cannot be loaded surfaces as
        /// a failure in this constructor, not later during a read.
        /// </summary>
        public SqLiteExaminationRepository(string databaseFilePath)
            : base(databaseFilePath)
        {
            // Get Normal value setting from config file required for Patient object instanciation
            SpiroConnectSettings spiroConnectSettings = new SpiroConnectSettings();
            // The storage object is created with the path from SpiroConnectSettings.GetFilePath(),
            // and its Load result is cast back to SpiroConnectSettings.
            XmlFileSettingsStorage<SpiroConnectSettings> xmlSettingsStorage = new SpiroConnectSettingsXmlFileStorage(SpiroConnectSettings.GetFilePath());
            spiroConnectSettings = (SpiroConnectSettings)xmlSettingsStorage.Load();

            normalValueSetting = spiroConnectSettings.SpirometrySettings.NormalValueSet;
        }

        #region IRepository<LorveTor.Business.IExamination> Members

        /// <summary>
        /// Returns null when no row has this id. It does not filter on Archive, so an archived
        /// examination can still be loaded by id, unlike in GetAll and GetByPatientId.
        /// </summary>
        public IExamination GetById(uint id)
        {
            IExamination resultExamination = null;

            using (var connection = CreateConnection())
            {
                connection.Open();

                using (var dbCommand = connection.CreateCommand())
                {
                    // The table and column names come from the constants; only the key value is
                    // passed as a parameter.
                    dbCommand.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey",
                                                                new object[] {AllFields, // 0
                                                                              TableName, // 1
                                                                              PrimaryKeyField }); // 2
                    dbCommand.Parameters.Add(CreateParameter("@primaryKey", id));
                    using (DbDataReader dataReader =  dbCommand.ExecuteReader())
                    {
                        // The id is the primary key, so at most one row is read.
                        if (dataReader.Read())
                        {
                            resultExamination = this.ReadAsEntity(dataReader);
                        }
                    }
                }
                // The using block would also dispose the connection; closing here just makes the
                // release explicit on the normal path.
                connection.Close();               
            }

            return resultExamination;
        }

        /// <summary>
        /// Returns only rows with Archive = 0. An empty table gives an empty list, never null.
        /// </summary>
        public ICollection<IExamination> GetAll()
        {
            IList<IExamination> resultCollection = new List<IExamination>();

            using (var connection = CreateConnection())
            {
                connection.Open();

                using (var dbCommand = connection.CreateCommand())
                {
                    dbCommand.CommandText = string.Format("SELECT {0} FROM {1} WHERE (Archive = 0)",
                                                                new object[] {AllFields, // 0
                                                                              TableName }); // 1

                    using (DbDataReader dataReader = dbCommand.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            IExamination examination = this.ReadAsEntity(dataReader);
                            resultCollection.Add(examination);
                        }
                    }
                }
                connection.Close();
            }

            return resultCollection;
        }

        /// <summary>
        /// Same archive filter as GetAll, narrowed to one patient. A patient with no examinations
        /// yields an empty list.
        /// </summary>
        public IEnumerable<IExamination> GetByPatientId(uint patientId)
        {
            IList<IExamination> resultCollection = new List<IExamination>();

            using (var connection = CreateConnection())
            {
                connection.Open();

                using (var dbCommand = connection.CreateCommand())
                {
                    dbCommand.CommandText = string.Format("SELECT {0} FROM {1} WHERE (Archive = 0) AND (PatientId = @patientId)",
                                                                new object[] {AllFields, // 0
                                                                              TableName }); // 1
                    dbCommand.Parameters.Add(CreateParameter("@patientId", patientId));

                    using (DbDataReader dataReader = dbCommand.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            IExamination examination = this.ReadAsEntity(dataReader);
                            resultCollection.Add(examination);
                        }
                    }
                }
                connection.Close();
            }

            return resultCollection;
        }

        /// <summary>
        /// Builds one summary per non-archived examination of the patient, with four test counts.
        /// Forced and relaxed tests are split into base (Stage = 0) and post (Stage &gt; 0). Each
        /// count is grouped in its own subquery before the LEFT JOIN, so the joins cannot multiply
        /// rows and inflate the counts. COALESCE turns a missing group into 0. For example, an
        /// examination with three stage-0 forced tests, two stage-1 forced tests and no relaxed
        /// tests gives ForcedBase 3, ForcedPost 2, RelaxedBase 0 and RelaxedPost 0.
        /// </summary>
        public IEnumerable<IExaminationSummary> GetExamSummariesByPatientId(uint patientId)
        {
            IList<IExaminationSummary> resultCollection = new List<IExaminationSummary>();

            using (var connection = CreateConnection())
            {
                connection.Open();

                using (var dbCommand = connection.CreateCommand())
                {
                    // See http://stackoverflow.com/questions/962467/sqlite-multiple-joins-and-counts
                    dbCommand.CommandText = "select " +
                        "COALESCE(ForcedBaseQuery.TestCount,0) as ForcedBaseCount," +
                        "COALESCE(ForcedPostQuery.TestCount,0) as ForcedPostCount," +
                        "COALESCE(RelaxedBaseQuery.TestCount,0) as RelaxedBaseCount," +
                        "COALESCE(RelaxedPostQuery.TestCount,0) as RelaxedPostCount," +
                            "Examination.ExaminationId, " +
                            "Examination.PatientId, " +
                            "Examination.DateTime, " +
                            "Examination.Exam_PatientNumber, " +
                            "Examination.Exam_FirstName, " +
                            "Examination.Exam_LastName " +
                            
                            "FROM Examination " +

                            "LEFT JOIN " +
                                "(select ExaminationId, COUNT(ExaminationId)TestCount " +
                                    "from ForcedTest " +
                                    "where ForcedTest.PatientId = @patientId AND ForcedTest.Stage=0 AND ForcedTest.Archive = 0 " +
                                    "group by ExaminationId)" +
                            "ForcedBaseQuery on ForcedBaseQuery.ExaminationId = Examination.ExaminationId  " +
                            "LEFT JOIN " +
                                "(select ExaminationId, COUNT(ExaminationId)TestCount " +
                                    "from ForcedTest " +
                                        "where ForcedTest.PatientId = @patientId AND ForcedTest.Stage>0 AND ForcedTest.Archive = 0 " +
                                    "group by ExaminationId)" +
                            "ForcedPostQuery on ForcedPostQuery.ExaminationId = Examination.ExaminationId " +
                            
                            "LEFT JOIN " +
                                "(select ExaminationId, COUNT(ExaminationId)TestCount " +
                                    "from RelaxedTest " +
                                        "where RelaxedTest.PatientId = @patientId AND RelaxedTest.Stage=0 AND RelaxedTest.Archive = 0 " +
                                    "group by ExaminationId)" +
                            "RelaxedBaseQuery on RelaxedBaseQuery.ExaminationId = Examination.ExaminationId " +
                            "LEFT JOIN " +
                                "(select ExaminationId, COUNT(ExaminationId)TestCount " +
                                    "from RelaxedTest " +
                                        "where RelaxedTest.PatientId = @patientId AND RelaxedTest.Stage>0 AND RelaxedTest.Archive = 0 " +
                                    "group by ExaminationId)" +
                            "RelaxedPostQuery on RelaxedPostQuery.ExaminationId = Examination.ExaminationId " +
                            
                            "WHERE (Examination.Archive = 0) AND (PatientId = @patientId)";
                    // One parameter serves every @patientId occurrence: the four subqueries and
                    // the outer WHERE. The unqualified PatientId in the outer WHERE resolves to
                    // Examination, because the subqueries expose only ExaminationId and TestCount.
                    dbCommand.Parameters.Add(CreateParameter("@patientId", patientId));

                    using (DbDataReader dataReader = dbCommand.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            IExaminationSummary examinationSummary = this.ReadSummaryAsEntity(dataReader);
                            resultCollection.Add(examinationSummary);
                        }
                    }
                }
                connection.Close();
            }

            return resultCollection;
        }

        /// <summary>
        /// Same query as GetExamSummariesByPatientId without the patient filters. It covers every
        /// non-archived examination, and its counts include only non-archived tests.
        /// </summary>
        public IEnumerable<IExaminationSummary> GetExamSummaries()
        {
            IList<IExaminationSummary> resultCollection = new List<IExaminationSummary>();

            using (var connection = CreateConnection())
            {
                connection.Open();

                using (var dbCommand = connection.CreateCommand())
                {
                    // See http://stackoverflow.com/questions/962467/sqlite-multiple-joins-and-counts
                    dbCommand.CommandText = "select " +
                        "COALESCE(ForcedBaseQuery.TestCount,0) as ForcedBaseCount," +
                        "COALESCE(ForcedPostQuery.TestCount,0) as ForcedPostCount," +
                        "COALESCE(RelaxedBaseQuery.TestCount,0) as RelaxedBaseCount," +
                        "COALESCE(RelaxedPostQuery.TestCount,0) as RelaxedPostCount," +
                            "Examination.ExaminationId, " +
                            "Examination.PatientId, " +
                            "Examination.DateTime, " +
                            "Examination.Exam_PatientNumber, " +
                            "Examination.Exam_FirstName, " +
                            "Examination.Exam_LastName " +
                            
                            "FROM Examination " +

                            "LEFT JOIN " +
                                "(select ExaminationId, COUNT(ExaminationId)TestCount " +
                                    "from ForcedTest " +
                                        "where ForcedTest.Stage=0 AND ForcedTest.Archive = 0 " +
                                    "group by ExaminationId)" +
                            "ForcedBaseQuery on ForcedBaseQuery.ExaminationId = Examination.ExaminationId  " +
                            "LEFT JOIN " +
                                "(select ExaminationId, COUNT(ExaminationId)TestCount " +
                                    "from ForcedTest " +
                                        "where ForcedTest.Stage>0 AND ForcedTest.Archive = 0 " +
                                    "group by ExaminationId)" +
                            "ForcedPostQuery on ForcedPostQuery.ExaminationId = Examination.ExaminationId " +
                            
                            "LEFT JOIN " +
                                "(select ExaminationId, COUNT(ExaminationId)TestCount " +
                                    "from RelaxedTest " +
                                        "where RelaxedTest.Stage=0 AND RelaxedTest.Archive = 0 " +
                                    "group by ExaminationId)" +
                            "RelaxedBaseQuery on RelaxedBaseQuery.ExaminationId = Examination.ExaminationId " +
                            "LEFT JOIN " +
                                "(select ExaminationId, COUNT(ExaminationId)TestCount " +
                                    "from RelaxedTest " +
                                        "where RelaxedTest.Stage>0 AND RelaxedTest.Archive = 0 " +
                                    "group by ExaminationId)" +
                            "RelaxedPostQuery on RelaxedPostQuery.ExaminationId = Examination.ExaminationId " +
                            
                            "WHERE (Examination.Archive = 0)";

                    using (DbDataReader dataReader = dbCommand.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            IExaminationSummary examinationSummary = this.ReadSummaryAsEntity(dataReader);
                            resultCollection.Add(examinationSummary);
                        }
                    }
                }
                connection.Close();
            }

            return resultCollection;
        }

        /// <summary>
        /// Matches on exact DateTime equality, so the value must equal the stored one exactly. If
        /// several examinations share that time, only the first row returned is used. Archived rows
        /// are not excluded.
        /// </summary>
        public IExamination GetByDate(DateTime dateTime)
        {
            IExamination resultExamination = null;

            using (var connection = CreateConnection())
            {
                connection.Open();

                using (var dbCommand = connection.CreateCommand())
                {
                    dbCommand.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @dateTime",
                                                                new object[] {AllFields, // 0
                                                                              TableName, // 1
                                                                              "DateTime" }); // 2
                    // The date is passed as a parameter, so its stored format is left to the
                    // provider's parameter handling.
                    dbCommand.Parameters.Add(CreateParameter("@dateTime", dateTime));
                    using (DbDataReader dataReader = dbCommand.ExecuteReader())
                    {
                        if (dataReader.Read())
                        {
                            resultExamination = this.ReadAsEntity(dataReader);
                        }
                    }
                }
                connection.Close();
            }

            return resultExamination;
        }

        /// <summary>
        /// Inserts the examination only when no row with entity.Id exists; otherwise it does
        /// nothing. After a successful insert, entity.Id is overwritten with the id the database
        /// generated.
        /// </summary>
        public void Add(IExamination entity)
        {
            using (var connection = CreateConnection())
            {
                connection.Open();

                using (var dbCommand = connection.CreateCommand())
                {
                    // The key lookup serves two purposes: Fill gives the DataTable its columns
                    // even when no row matches, which NewRow needs, and the row count shows
                    // whether the id is already taken.
                    dbCommand.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey",
                                                                new object[] {AllFields, // 0
                                                                              TableName, // 1
                                                                              PrimaryKeyField }); // 2
                    // For a new entity, Id is typically a value with no matching row, so the table
                    // comes back empty and the insert branch runs.
                    dbCommand.Parameters.Add(CreateParameter("@primaryKey", entity.Id));
                    using (DbDataAdapter dataAdaptor = this.Factory.CreateDataAdapter())
                    {
                        DataTable dataTable = new DataTable();
                        if (null != dataAdaptor)
                        {
                            dataAdaptor.SelectCommand = dbCommand;
                            dataAdaptor.Fill(dataTable);

                            using (DbCommandBuilder commandBuilder = this.Factory.CreateCommandBuilder())
                            {
                                if (null != commandBuilder)
                                {
                                    commandBuilder.DataAdapter = dataAdaptor;
                                    // The command builder derives the INSERT from the columns of
                                    // the SELECT * the adapter was given.
                                    commandBuilder.ConflictOption = ConflictOption.CompareRowVersion;
                                    dataAdaptor.InsertCommand = commandBuilder.GetInsertCommand();
                                }

                                if (0 == dataTable.Rows.Count)
                                {
                                    DataRow newDataRow = dataTable.NewRow();
                                    // WriteAsEntity never sets ExaminationId, so the database
                                    // assigns the key on insert.
                                    this.WriteAsEntity(newDataRow, entity);
                                    dataTable.Rows.Add(newDataRow);
                                    // Update sends the row through the InsertCommand created
                                    // above, because the row's state is Added.
                                    dataAdaptor.Update(dataTable);

                                    // Called on the same still-open connection that performed the
                                    // insert, before it is closed. The result is narrowed to uint.
                                    entity.Id = (uint)this.GetLastAutoId(connection);
                                }
                            }
                        }
                    }
                }
                connection.Close();
            }
        }

        /// <summary>
        /// Overwrites the stored row with the entity's values. A row with entity.Id must already
        /// exist; if the SELECT returns nothing, Rows[0] throws. Because WriteAsEntity writes
        /// Archive = 0, modifying an archived examination also makes it visible again in GetAll and
        /// the summaries.
        /// </summary>
        public void Modify(IExamination entity)
        {
            // The connection is never opened here. Fill and Update open and close a closed
            // connection themselves.
            using (var connection = CreateConnection())
            {
                using (var dbCommand = connection.CreateCommand())
                {
                    dbCommand.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey",
                                                                new object[] {AllFields, // 0
                                                                              TableName, // 1
                                                                              PrimaryKeyField }); // 2
                    dbCommand.Parameters.Add(CreateParameter("@primaryKey", entity.Id));
                    using (DbDataAdapter dataAdaptor = this.Factory.CreateDataAdapter())
                    {
                        DataTable dataTable = new DataTable();
                        if (null != dataAdaptor)
                        {
                            dataAdaptor.SelectCommand = dbCommand;
                            dataAdaptor.Fill(dataTable);

                            using (DbCommandBuilder commandBuilder = this.Factory.CreateCommandBuilder())
                            {
                                if (null != commandBuilder)
                                {
                                    commandBuilder.DataAdapter = dataAdaptor;
                                    commandBuilder.ConflictOption = ConflictOption.CompareRowVersion;
                                    // GetUpdateCommand builds the UPDATE from the filled table's
                                    // schema. Its WHERE clause depends on the key column the
                                    // SELECT returns.
                                    dataAdaptor.UpdateCommand = commandBuilder.GetUpdateCommand();
                                }

                                // After WriteAsEntity the row is Modified, so Update issues the
                                // UPDATE for this single row.
                                DataRow row = dataTable.Rows[0];
                                this.WriteAsEntity(row, entity);
                                dataAdaptor.Update(dataTable);
                            }
                        }
                    }
                }
            }
        }

        public void Delete(IExamination entity)
        {
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion

        #region Some Private methods

        /// <summary>
        /// Wraps the normal-value field. It is read only by ReadAsEntity, when each Patient is
        /// constructed.
        /// </summary>
        private NormalValueSetType CurrentValueSet
        {
            get
            {
                return this.normalValueSetting;
            }
            set
            {
                this.normalValueSetting = value;
            }
        }
        #endregion

        #region Some Protected Methods

        /// <summary>
        /// Maps one Examination row, which must come from a SELECT * on that table, into a
        /// SpirometryExamination. The patient details stored on the examination row are rebuilt
        /// into a Patient using the repository's normal-value set, then wrapped in an ExamPatient
        /// dated with the examination. Weight and PackYears fall back to 0 when NULL. The three
        /// report blobs are assigned only when present; otherwise they keep the entity's defaults.
        /// </summary>
        protected IExamination ReadAsEntity(DbDataReader dataReader)
        {
            SpirometryExamination examination = new SpirometryExamination();
            // Convert.ToUInt32 throws for a negative or NULL key, so ids must be non-negative and
            // present.
            examination.Id = Convert.ToUInt32(dataReader[PrimaryKeyField]);
            examination.PatientId = Convert.ToUInt32(dataReader["PatientId"]);
            examination.DateTime = Convert.ToDateTime(dataReader["DateTime"]);
            examination.ExamNotes = Convert.ToString(dataReader["Notes"]);

            Patient patientDetail = new Patient(this.CurrentValueSet);
            patientDetail.FirstName = Convert.ToString(dataReader["Exam_FirstName"]);
            patientDetail.LastName = Convert.ToString(dataReader["Exam_LastName"]);
            // Exam_DateOfBirth, Exam_Gender, Exam_Height and Exam_Factor have no NULL check, so a
            // NULL in any of them makes its conversion throw.
            patientDetail.DateOfBirth = Convert.ToDateTime(dataReader["Exam_DateOfBirth"]);
            patientDetail.Gender = (Gender)Convert.ToInt32(dataReader["Exam_Gender"]);
            patientDetail.Height = Convert.ToSingle(dataReader["Exam_Height"]);
            if (dataReader["Exam_Weight"] == DBNull.Value)
            {
                patientDetail.Weight = 0.0f;
            }
            else
            {
                // The value goes through Convert.ToDecimal before narrowing to float, so whatever
                // numeric type the provider returns for this column is accepted.
                patientDetail.Weight = (Single)(float)Convert.ToDecimal(dataReader["Exam_Weight"]);
            }
            patientDetail.EthnicOrigin = (EthnicOrigin)(dataReader["Exam_EthnicOrigin"]);
            patientDetail.Factor = (Single)(float)Convert.ToDecimal(dataReader["Exam_Factor"]);
            patientDetail.PatientNumber = Convert.ToString(dataReader["Exam_PatientNumber"]);
            patientDetail.Smoker= (Smoker)Convert.ToInt32(dataReader["Exam_Smoker"]);
            // Jump Through a Hoop to get the Pack Year tha is now stored as a nullable decimal
            if (dataReader["Exam_PackYears"].GetType() != typeof(DBNull))
            {
                // The decimal-to-UInt16 cast truncates toward zero, so 12.7 becomes 12. A value
                // outside 0–65535 throws OverflowException.
                patientDetail.PackYears = (UInt16)Convert.ToDecimal(dataReader["Exam_PackYears"]);
            }
            else
            {
                patientDetail.PackYears = 0;
            }
            // The Patient is given the examination's PatientId, so it points at the same patient
            // record the examination does.
            patientDetail.PatientId = examination.PatientId;

            // The patient snapshot is tied to the examination's date and time, not the current
            // date.
            examination.Patient = new ExamPatient(examination.DateTime, patientDetail);

            // The report columns hold raw bytes. Each one is checked against DBNull first, because
            // casting DBNull to Byte[] would throw.
            Object objCaldeMexBaseReport = dataReader["ArtiQQCBaseReport"];
            if (objCaldeMexBaseReport.GetType() != typeof(DBNull))
            {
                examination.CaldeMexQcBaseReport = (Byte[])objCaldeMexBaseReport;
            }

            Object objCaldeMexPostReport = dataReader["ArtiQQCPostReport"];
            if (objCaldeMexPostReport.GetType() != typeof(DBNull))
            {
                examination.CaldeMexQcPostReport = (Byte[])objCaldeMexPostReport;
            }

            Object objCaldeMexReport = dataReader["ArtiQPFTReport"];
            if (objCaldeMexReport.GetType() != typeof(DBNull))
            {
                examination.CaldeMexPftReport = (Byte[])objCaldeMexReport;
            }

            return examination;
        }

        /// <summary>
        /// Expects the column set of the summary queries. The four count columns are never NULL
        /// there because of COALESCE, so their UInt32 conversions are safe for those results. Rows
        /// from a plain SELECT * lack these columns and would fail here.
        /// </summary>
        protected IExaminationSummary ReadSummaryAsEntity(DbDataReader dataReader)
        {
            SpirometryExaminationSummary examinationSummary = new SpirometryExaminationSummary();

            examinationSummary.Id = Convert.ToUInt32(dataReader[PrimaryKeyField]);
            examinationSummary.PatientId = Convert.ToUInt32(dataReader["PatientId"]);
            examinationSummary.PatientNumber = Convert.ToString(dataReader["Exam_PatientNumber"]);
            examinationSummary.PatientFirstName = Convert.ToString(dataReader["Exam_FirstName"]); ;
            examinationSummary.PatientLastName = Convert.ToString(dataReader["Exam_LastName"]);
            examinationSummary.DateTime = Convert.ToDateTime(dataReader["DateTime"]);

            examinationSummary.ForcedBaseTestCount = Convert.ToUInt32(dataReader["ForcedBaseCount"]);
            examinationSummary.ForcedPostTestCount = Convert.ToUInt32(dataReader["ForcedPostCount"]);
            examinationSummary.RelaxedBaseTestCount = Convert.ToUInt32(dataReader["RelaxedBaseCount"]);
            examinationSummary.RelaxedPostTestCount = Convert.ToUInt32(dataReader["RelaxedPostCount"]);

            return examinationSummary;
        }

        /// <summary>
        /// Copies an entity into a DataRow whose columns come from the Examination table. Add uses
        /// it for a new row and Modify for an existing one. ExaminationId is left untouched, and
        /// Archive is always reset to 0. BMI and BSA are written from the patient, although
        /// ReadAsEntity never reads them back.
        /// </summary>
        protected void WriteAsEntity(DataRow dataRow, IExamination entity)
        {
            dataRow["PatientId"] = entity.PatientId;
            dataRow["DateTime"] = entity.DateTime;
            dataRow["Archive"] = 0;
            dataRow["Notes"] = entity.ExamNotes;

            // entity.Patient must be non-null; each Exam_ column is read from it.
            dataRow["Exam_PatientNumber"] = entity.Patient.PatientNumber;
            dataRow["Exam_FirstName"] = entity.Patient.FirstName;
            dataRow["Exam_LastName"] = entity.Patient.LastName;
            dataRow["Exam_DateOfBirth"] = entity.Patient.DateOfBirth;
            dataRow["Exam_Gender"] = entity.Patient.Gender;
            dataRow["Exam_Height"] = entity.Patient.Height;
            dataRow["Exam_Weight"] = entity.Patient.Weight;
            dataRow["Exam_EthnicOrigin"] = entity.Patient.EthnicOrigin;
            dataRow["Exam_Factor"] = entity.Patient.Factor;
            dataRow["Exam_Smoker"] = entity.Patient.Smoker;
            dataRow["Exam_BMI"] = entity.Patient.BMI;
            dataRow["Exam_BSA"] = entity.Patient.BSA;
            // PackYears is written as its integer value. A NULL stored earlier becomes a concrete
            // number after any Add or Modify, because ReadAsEntity maps NULL to 0.
            dataRow["Exam_PackYears"] = entity.Patient.PackYears;

            // Only a SpirometryExamination carries report blobs. Each report is written only when
            // non-null: in a new row a missing report stays NULL, and in Modify a null report
            // leaves the stored bytes unchanged instead of clearing them.
            if (entity is SpirometryExamination)
            {
                SpirometryExamination spiroExamination = entity as SpirometryExamination;
                if ((null != spiroExamination) && (null != spiroExamination.CaldeMexQcBaseReport))
                {
                    dataRow["ArtiQQCBaseReport"] = spiroExamination.CaldeMexQcBaseReport;
                }
                if ((null != spiroExamination) && (null != spiroExamination.CaldeMexQcPostReport))
                {
                    dataRow["ArtiQQCPostReport"] = spiroExamination.CaldeMexQcPostReport;
                }
                if ((null != spiroExamination) && (null != spiroExamination.CaldeMexPftReport))
                {
                    dataRow["ArtiQPFTReport"] = spiroExamination.CaldeMexPftReport;
                }
            }

        }


        #endregion

    }

}
