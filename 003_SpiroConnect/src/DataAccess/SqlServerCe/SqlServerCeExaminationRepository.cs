/*
 * Stores spirometry examinations in the SQL Server Compact Examination table and rebuilds them as
 * business objects. Read methods open a connection, run a query and turn each row into an entity
 * through ReadAsEntity or ReadSummaryAsEntity. Add and Modify instead load the matching row into a
 * DataTable through a data adapter, fill it with WriteAsEntity, and let a command builder generate
 * the INSERT or UPDATE. Each examination row carries its own copy of the patient's details at exam
 * time in the Exam_ columns. ReadAsEntity rebuilds those details as a patient whose normal value
 * set is read from the settings file.
 */
using System;
using System.Data;
using System.Data.Common;
using LorveTor.Business;
using System.Collections.Generic;
using SpiroConnect.Common.DataAccess;
using LorveTor.Business.Spirometry;
using LorveTor.Common.Xml;
using SpiroConnect.Common.Settings;

namespace SpiroConnect.DataAccess.SqlServerCe
{
    /// <summary>
    /// Connections, parameters, the provider Factory and GetLastAutoId come from
    /// SqlServerCeRepositoryBase, and every method opens and disposes its own connection, so no
    /// connection state is shared between calls.
    /// </summary>
    public class SqlServerCeExaminationRepository : SqlServerCeRepositoryBase,
                                                    IExaminationRepository
    {
        #region Members

        private const string TableName = "Examination";
        /// <summary>
        /// Every column is selected because ReadAsEntity reads most columns by name, and Add and
        /// Modify need the full schema in the filled DataTable before WriteAsEntity assigns to each
        /// named column.
        /// </summary>
        private const string AllFields = "*";
        private const string PrimaryKeyField = "ExaminationId";

        #endregion

        #region Constructor

        /// <summary>
        /// The database file path is passed unchanged to the base class, which builds connections
        /// from it.
        /// </summary>
        public SqlServerCeExaminationRepository(string databaseFilePath)
            : base(databaseFilePath)
        {
        }
        #endregion

        #region Methods

        #region Get Methods
        /// <summary>
        /// Looks up one examination by key without filtering on Archive, so archived examinations
        /// are returned too; returns null when no row matches.
        /// </summary>
        public IExamination GetById(uint id)
        {
            IExamination entity = null;

            using (DbConnection connection = CreateConnection())
            {
                connection.Open();

                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey", AllFields, TableName, PrimaryKeyField);
                    command.Parameters.Add(CreateParameter("@primaryKey", id));

                    using (DbDataReader dataReader = command.ExecuteReader())
                    {
                        if (dataReader.Read())
                        {
                            entity = ReadAsEntity(dataReader);
                        }
                    }
                }

                connection.Close();
            }

            return entity;
        }

        public ICollection<IExamination> GetAll()
        {
            IList<IExamination> entity = new List<IExamination>();

            using (DbConnection connection = CreateConnection())
            {
                connection.Open();

                using (DbCommand command = connection.CreateCommand())
                {
                    // Archived rows have Archive set to 1, or any other nonzero value, and are
                    // excluded; only rows with Archive = 0 are returned, in whatever order the
                    // database yields them.
                    command.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2}", AllFields, TableName, "(Archive = 0)");

                    using (DbDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            IExamination examination = ReadAsEntity(dataReader);

                            entity.Add(examination);
                        }
                    }
                }

                connection.Close();
            }

            return entity;
        }
        public IEnumerable<IExamination> GetByPatientId(uint patientId)
        {
            IList<IExamination> entity = new List<IExamination>();

            using (DbConnection connection = CreateConnection())
            {
                connection.Open();

                using (DbCommand command = connection.CreateCommand())
                {
                    // Filters on both the archive flag and the patient, so a patient with only
                    // archived examinations yields an empty list rather than null.
                    command.CommandText = string.Format("SELECT {0} FROM {1} WHERE (Archive = 0) AND (PatientId = @patientId)", AllFields, TableName);
                    command.Parameters.Add(CreateParameter("@patientId", patientId));

                    using (DbDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            IExamination examination = ReadAsEntity(dataReader);

                            entity.Add(examination);
                        }
                    }
                }

                connection.Close();
            }

            return entity;
        }

        public IEnumerable<IExaminationSummary> GetExamSummariesByPatientId(uint patientId)
        {
            IList<IExaminationSummary> entity = new List<IExaminationSummary>();

            using (DbConnection connection = CreateConnection())
            {
                connection.Open();

                using (DbCommand command = connection.CreateCommand())
                {
                    // Each left-joined subquery counts one kind of test per examination: Stage = 0
                    // counts as base and Stage > 0 as post, for forced and relaxed tests. The left
                    // joins keep examinations that have no tests, and COALESCE turns their missing
                    // counts into 0. For example, an examination with three forced tests at stage
                    // 0, two at stage 1 and no relaxed tests yields 3, 2, 0, 0.
                    string rowcountCommand = @"select COALESCE(ForcedBaseQuery.TestCount,0) as ForcedBaseCount, COALESCE(ForcedPostQuery.TestCount,0) as ForcedPostCount, COALESCE(RelaxedBaseQuery.TestCount,0) as RelaxedBaseCount, COALESCE(RelaxedPostQuery.TestCount,0) as RelaxedPostCount, " +
                                               "Examination.ExaminationId, Examination.PatientId, Examination.DateTime " +
                                               "FROM Examination " +
                                               "left join (select ExaminationId, COUNT(ExaminationId) TestCount from ForcedTest where ForcedTest.PatientId= @PatientId AND ForcedTest.Stage=0 AND ForcedTest.Archive = 0 group by ExaminationId) ForcedBaseQuery " +
                                               "on ForcedBaseQuery.ExaminationId = Examination.ExaminationId " +
                                               "left join (select ExaminationId, COUNT(ExaminationId) TestCount from ForcedTest where ForcedTest.PatientId= @PatientId AND ForcedTest.Stage>0 AND ForcedTest.Archive = 0 group by ExaminationId) ForcedPostQuery " +
                                               "on ForcedPostQuery.ExaminationId = Examination.ExaminationId " +
                                               "Left join (select ExaminationId, COUNT(ExaminationId) TestCount from RelaxedTest where RelaxedTest.PatientId= @PatientId AND RelaxedTest.Stage=0 AND RelaxedTest.Archive = 0 group by ExaminationId) RelaxedBaseQuery " +
                                               "on RelaxedBaseQuery.ExaminationId = Examination.ExaminationId " +
                                               "left join (select ExaminationId, COUNT(ExaminationId) TestCount from RelaxedTest where RelaxedTest.PatientId= @PatientId AND RelaxedTest.Stage>0 AND RelaxedTest.Archive = 0 group by ExaminationId) RelaxedPostQuery " +
                                               "on RelaxedPostQuery.ExaminationId = Examination.ExaminationId " +
                                               "WHERE (Examination.Archive = 0) AND (PatientId = @patientId)";

                    command.CommandText = rowcountCommand;
                    // One parameter is added, yet the query text refers to the patient both as
                    // @PatientId inside the subqueries and as @patientId in the outer WHERE.
                    command.Parameters.Add(CreateParameter("@patientId", patientId));

                    using (DbDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            IExaminationSummary examSumary = ReadSummaryAsEntity(dataReader);
                            entity.Add(examSumary);
                        }
                    }

                }

                connection.Close();
            }

            return entity;
        }

        /// <summary>
        /// The same query as GetExamSummariesByPatientId without the patient filter, over every
        /// examination that is not archived.
        /// </summary>
        public IEnumerable<IExaminationSummary> GetExamSummaries()
        {
            // Unlike the per-patient query, the counting subqueries here also cover tests of every
            // patient, grouped only by examination.
            IList<IExaminationSummary> entity = new List<IExaminationSummary>();

            using (DbConnection connection = CreateConnection())
            {
                connection.Open();

                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"select COALESCE(ForcedBaseQuery.TestCount,0) as ForcedBaseCount, COALESCE(ForcedPostQuery.TestCount,0) as ForcedPostCount, COALESCE(RelaxedBaseQuery.TestCount,0) as RelaxedBaseCount, COALESCE(RelaxedPostQuery.TestCount,0) as RelaxedPostCount, " +
                                          "Examination.ExaminationId, Examination.PatientId, Examination.DateTime " +
                                          "FROM Examination " +
                                          "left join (select ExaminationId, COUNT(ExaminationId) TestCount from ForcedTest where ForcedTest.Stage=0 AND ForcedTest.Archive = 0 group by ExaminationId) ForcedBaseQuery " +
                                          "on ForcedBaseQuery.ExaminationId = Examination.ExaminationId " +
                                          "left join (select ExaminationId, COUNT(ExaminationId) TestCount from ForcedTest where ForcedTest.Stage>0 AND ForcedTest.Archive = 0 group by ExaminationId) ForcedPostQuery " +
                                          "on ForcedPostQuery.ExaminationId = Examination.ExaminationId " +
                                          "Left join (select ExaminationId, COUNT(ExaminationId) TestCount from RelaxedTest where RelaxedTest.Stage=0 AND RelaxedTest.Archive = 0 group by ExaminationId) RelaxedBaseQuery " +
                                          "on RelaxedBaseQuery.ExaminationId = Examination.ExaminationId " +
                                          "left join (select ExaminationId, COUNT(ExaminationId) TestCount from RelaxedTest where RelaxedTest.Stage>0 AND RelaxedTest.Archive = 0 group by ExaminationId) RelaxedPostQuery " +
                                          "on RelaxedPostQuery.ExaminationId = Examination.ExaminationId " +
                                          "WHERE (Examination.Archive = 0)";

                    using (DbDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            entity.Add(ReadSummaryAsEntity(dataReader));
                        }
                    }
                }

                connection.Close();
            }

            return entity;
        }

        /// <summary>
        /// Matches the stored DateTime exactly, so a value differing by any fraction of a second
        /// finds nothing. Archived rows are not excluded, and when several rows share the time,
        /// only the first one read is returned.
        /// </summary>
        public IExamination GetByDate(DateTime dateTime)
        {
            IExamination entity = null;

            using (DbConnection connection = CreateConnection())
            {
                connection.Open();

                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @dateTime", AllFields, TableName, "DateTime");
                    command.Parameters.Add(CreateParameter("@dateTime", dateTime));

                    using (DbDataReader dataReader = command.ExecuteReader())
                    {
                        if (dataReader.Read())
                        {
                            entity = ReadAsEntity(dataReader);
                        }
                    }
                }

                connection.Close();
            }

            return entity;
        }
        #endregion

        #region Modify Methods

        /// <summary>
        /// Inserts the examination only when no row with entity.Id exists yet; if one does, nothing
        /// is written and entity.Id is left unchanged.
        /// </summary>
        public void Add(IExamination entity)
        {
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();

                using (DbCommand command = connection.CreateCommand())
                {
                    // This select serves two purposes: the row count shows whether the key is
                    // already used, and the filled table supplies the column schema that NewRow
                    // needs.
                    command.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey", AllFields, TableName, PrimaryKeyField);
                    command.Parameters.Add(CreateParameter("@primaryKey", entity.Id));

                    using (DbDataAdapter adapter = Factory.CreateDataAdapter())
                    {
                        DataTable entityData = new DataTable();

                        // When the factory supplies no adapter, the method ends without writing
                        // anything.
                        if (adapter != null)
                        {
                            adapter.SelectCommand = command;
                            // Fill creates the table's columns from the result even when no row
                            // matches, which is the normal case for a new examination.
                            adapter.Fill(entityData);

                            using (DbCommandBuilder commandBuilder = Factory.CreateCommandBuilder())
                            {
                                if (commandBuilder != null)
                                {
                                    commandBuilder.DataAdapter = adapter;
                                    // Set before GetInsertCommand or GetUpdateCommand is called,
                                    // so the generated SQL is built with this conflict option.
                                    commandBuilder.ConflictOption = ConflictOption.CompareRowVersion;
                                    adapter.InsertCommand = commandBuilder.GetInsertCommand();
                                }

                                if (entityData.Rows.Count == 0)
                                {
                                    DataRow newRow = entityData.NewRow();

                                    WriteAsEntity(newRow, entity);

                                    entityData.Rows.Add(newRow);
                                    adapter.Update(entityData);

                                    // The database assigns the key on insert, because
                                    // WriteAsEntity never writes ExaminationId, so the new key is
                                    // read back over the same connection and stored on the entity.
                                    entity.Id = (uint)(GetLastAutoId(connection));
                                }
                            }
                        }
                    }
                }

                connection.Close();
            }
        }

        /// <summary>
        /// The connection is never opened here; Fill opens it and closes it again itself, and
        /// Update does the same.
        /// </summary>
        public void Modify(IExamination entity)
        {
            using (DbConnection connection = CreateConnection())
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey", AllFields, TableName, PrimaryKeyField);
                    command.Parameters.Add(CreateParameter("@primaryKey", entity.Id));

                    using (DbDataAdapter adapter = Factory.CreateDataAdapter())
                    {
                        DataTable entityData = new DataTable();

                        if (adapter != null)
                        {
                            adapter.SelectCommand = command;
                            adapter.Fill(entityData);

                            using (DbCommandBuilder commandBuilder = Factory.CreateCommandBuilder())
                            {
                                if (commandBuilder != null)
                                {
                                    commandBuilder.DataAdapter = adapter;
                                    commandBuilder.ConflictOption = ConflictOption.CompareRowVersion;
                                    adapter.UpdateCommand = commandBuilder.GetUpdateCommand();
                                }

                                // Requires an existing row for entity.Id: with no match, the table
                                // is empty and Rows[0] throws IndexOutOfRangeException.
                                DataRow row = entityData.Rows[0];

                                // Every column WriteAsEntity covers is overwritten, including
                                // Archive, which it always resets to 0.
                                WriteAsEntity(row, entity);

                                adapter.Update(entityData);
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

        #endregion

        #region Data Reader

        /// <summary>
        /// Gets the normal value set assigned to the current user interface setting
        /// </summary>
        private NormalValueSetType CurrentValueSet
        {
            // The settings file is loaded afresh on every read, so each row built by ReadAsEntity
            // triggers one load. The initial new SpirometrySettings value is replaced by the
            // result of storage.Load.
            get
            {
                SpiroConnectSettings settings = new SpiroConnectSettings();
                XmlFileSettingsStorage<SpiroConnectSettings> storage = new SpiroConnectSettingsXmlFileStorage(SpiroConnectSettings.GetFilePath());
                settings = storage.Load();

                return settings.SpirometrySettings.NormalValueSet;
            }

            set
            {
                this.CurrentValueSet = value;
            }
        }

        /// <summary>
        /// The reader must be positioned on a row that has all the Exam_ columns, so it fits the
        /// SELECT * queries but not the summary queries.
        /// </summary>
        protected IExamination ReadAsEntity(DbDataReader dataReader)
        {
            IExamination entity = new SpirometryExamination();
            entity.Id = Convert.ToUInt32(dataReader[PrimaryKeyField]);
            entity.PatientId = Convert.ToUInt32(dataReader["PatientId"]);
            entity.DateTime = Convert.ToDateTime(dataReader["DateTime"]);
            entity.ExamNotes = Convert.ToString(dataReader["Notes"]);

            // The patient built here holds the demographics saved with the examination, not the
            // current patient record, and is built with the normal value set from the settings.
            Patient patient = new Patient(CurrentValueSet);
            patient.FirstName = Convert.ToString(dataReader["Exam_FirstName"]);
            patient.LastName = Convert.ToString(dataReader["Exam_LastName"]);
            patient.DateOfBirth = Convert.ToDateTime(dataReader["Exam_DateOfBirth"]);
            patient.Gender = (Gender)Convert.ToInt32(dataReader["Exam_Gender"]);
            patient.Height = Convert.ToSingle(dataReader["Exam_Height"]);

            //Need to look for null in Weight - weirdness
            if (dataReader["Exam_Weight"] == DBNull.Value)
            {
                // A NULL weight becomes 0, while the other Exam_ columns are converted directly,
                // so NULL in any of them makes the Convert call or cast throw.
                patient.Weight = 0F;
            }
            else
            {
                patient.Weight = (float)Convert.ToDecimal(dataReader["Exam_Weight"]);
            }

            // This is an unboxing cast rather than a Convert call, so it succeeds only when the
            // stored value's type matches the enum's underlying type exactly; otherwise it throws
            // InvalidCastException.
            patient.EthnicOrigin = (EthnicOrigin)dataReader["Exam_EthnicOrigin"];
            patient.Factor = (float)Convert.ToDecimal(dataReader["Exam_Factor"]);
            patient.PatientNumber = Convert.ToString(dataReader["Exam_PatientNumber"]);
            patient.Smoker = (Smoker)Convert.ToInt32(dataReader["Exam_Smoker"]);

            // The patient is paired with the examination date, so anything ExamPatient derives
            // uses the exam time.
            entity.Patient = new ExamPatient(entity.DateTime, patient);

            return entity;
        }

        /// <summary>
        /// Expects the column aliases produced by the two summary queries, ForcedBaseCount and the
        /// rest, and does not read notes or patient details.
        /// </summary>
        protected IExaminationSummary ReadSummaryAsEntity(DbDataReader dataReader)
        {
            IExaminationSummary entity = new SpirometryExaminationSummary();
            entity.Id = Convert.ToUInt32(dataReader[PrimaryKeyField]);
            entity.PatientId = Convert.ToUInt32(dataReader["PatientId"]);
            entity.DateTime = Convert.ToDateTime(dataReader["DateTime"]);

            // The cast relies on the entity created just above, since the test counts are not part
            // of IExaminationSummary.
            SpirometryExaminationSummary sentity = (SpirometryExaminationSummary)entity;
            sentity.ForcedBaseTestCount = Convert.ToUInt32(dataReader["ForcedBaseCount"]);
            sentity.ForcedPostTestCount = Convert.ToUInt32(dataReader["ForcedPostCount"]);
            sentity.RelaxedBaseTestCount = Convert.ToUInt32(dataReader["RelaxedBaseCount"]);
            sentity.RelaxedPostTestCount = Convert.ToUInt32(dataReader["RelaxedPostCount"]);

            return entity;
        }

        /// <summary>
        /// ExaminationId is never written, which leaves key assignment to the database on insert
        /// and keeps the key unchanged on update.
        /// </summary>
        protected void WriteAsEntity(DataRow dataRow, IExamination entity)
        {
            dataRow["PatientId"] = entity.PatientId;
            dataRow["DateTime"] = entity.DateTime;
            // Writing 0 marks the row as active on every add and every modify, so a Modify call
            // makes an archived examination appear again in the Archive = 0 queries.
            dataRow["Archive"] = 0;
            dataRow["Notes"] = entity.ExamNotes;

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
            // BMI and BSA are stored from the patient's computed values but are never read back by
            // ReadAsEntity.
            dataRow["Exam_BMI"] = entity.Patient.BMI;
            dataRow["Exam_BSA"] = entity.Patient.BSA;
        }
        #endregion
    }
}
