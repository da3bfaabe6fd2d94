/*
 * Stores and loads patients in a SQLite Patient table, turning each row into a Patient object and
 * writing Patient data back into rows. Each query method opens its own connection from the base
 * class, runs one SQL command with the search values passed as parameters (or with the count
 * formatted into the text), and maps every returned row through ReadAsEntity. Add and Modify load
 * the target row into a DataTable through a data adapter, let a command builder generate the
 * INSERT or UPDATE, and fill the row with WriteAsEntity before calling Update. Rows are never
 * removed: Delete sets Archive to 1, and the reads filter on Archive = 0. The normal value set is
 * read from the settings file once, in the constructor, and handed to every Patient the repository
 * creates.
 */
using LorveTor.Business;
using LorveTor.Common;
using LorveTor.Common.Xml;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.Settings;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace SpiroConnect.DataAccess.SqLite
{
    public class SqLitePatientRepository : SqLiteRepositoryBase, IPatientRepository
    {
        #region Variables.

        /// <summary>
        /// Shared by every statement below; renaming the table means changing only this constant.
        /// </summary>
        private const string TableName = "Patient";
        /// <summary>
        /// Every non-aggregate read and the adapter selects ask for all columns, which lets the
        /// command builder derive INSERT and UPDATE statements that cover the whole table.
        /// </summary>
        private const string AllFields = "*";
        private const string PrimaryKeyField = "Id";

        /// <summary>
        /// Column used by GetByPatientNumber, GetByNameDobPatNum, ReadAsEntity and WriteAsEntity,
        /// so all of them stay in step.
        /// </summary>
        private const string PatientNumberField = "PatientNumber";

        #endregion

        #region Constructors.

        /// <summary>
        /// Loads the settings file here, so every Patient built by this instance uses the value set
        /// in force at construction time; later changes to the settings do not reach an existing
        /// repository.
        /// </summary>
        public SqLitePatientRepository(string databaseFilePath)
            : base(databaseFilePath)
        {
            normalValueSetting = GetNormalValueSet();
        }

        NormalValueSetType normalValueSetting;
        /// <summary>
        /// Passed into each Patient constructed in ReadAsEntity.
        /// </summary>
        private NormalValueSetType CurrentValueSet
        {
            get { return this.normalValueSetting; }
            set { this.normalValueSetting = value; }
        }

        /// <summary>
        /// Loads the stored SpiroConnect settings from their file path and keeps only the
        /// spirometry normal value set.
        /// </summary>
        private static NormalValueSetType GetNormalValueSet()
        {
            SpiroConnectSettings settings = new SpiroConnectSettings();
            settings = new SpiroConnectSettingsXmlFileStorage(SpiroConnectSettings.GetFilePath()).Load();

            return settings.SpirometrySettings.NormalValueSet;
        }

        #endregion

        #region IPatientRepository Members.

        /// <summary>
        /// Returns null when no row has this id or when the row is archived, so a soft-deleted
        /// patient cannot be fetched by id.
        /// </summary>
        public LorveTor.Business.IPatient  GetById(uint id)
        {
            Patient patient = null;

            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey AND (Archive = 0)",
                        AllFields, TableName, PrimaryKeyField);

                    cmd.Parameters.Add(CreateParameter("@primaryKey", id));

                    using (DbDataReader dataReader = cmd.ExecuteReader())
                    {
                        // The id is the primary key, so at most one row can match and a single
                        // Read is enough.
                        if (dataReader.Read())
                        {
                            patient = ReadAsEntity(dataReader);
                        }

                        dataReader.Close();
                    }
                }
                conn.Close();
            }

            return patient;
        }

        /// <summary>
        /// Returns an empty list when there are no live patients; archived rows are excluded.
        /// </summary>
        public ICollection<LorveTor.Business.IPatient> GetAll()
        {
            List<IPatient> patients = new List<IPatient>();

            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE (Archive = 0)",
                        AllFields, TableName);

                    using (DbDataReader dataReader = cmd.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            Patient patient = ReadAsEntity(dataReader);
                            patients.Add(patient);
                        }

                        dataReader.Close();
                    }
                }
                conn.Close();
            }

            return patients;
        }

        /// <summary>
        /// Ranks patients by their latest examination, newest first, and returns at most count of
        /// them. Because the query starts from Examination, a patient with no examination never
        /// appears. For example, with count 3 and patients whose latest exams fall on the 1st, 5th
        /// and 9th, the result order is 9th, 5th, 1st.
        /// </summary>
        public ICollection<IPatient> GetRecentlyAccessed(int count)
        {
            List<IPatient> patients = new List<IPatient>();

            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // GROUP BY gives one row per patient, and MAX picks that patient's newest exam
                    // time. The count is written straight into LIMIT, and in SQLite a negative
                    // LIMIT means no limit. The extra LastExamDateTime column is only used for
                    // ordering; ReadAsEntity does not read it.
                    cmd.CommandText = string.Format("SELECT Patient.Id, Patient.FirstName, Patient.LastName, MAX(Examination.DateTime) AS LastExamDateTime, Patient.Gender, Patient.DateOfBirth, Patient.Height, Patient.EthnicOrigin, Patient.Factor, Patient.PatientNumber, Patient.Weight, Patient.Smoker, Patient.DateCreated, Patient.BMI, patient.BSA, patient.PackYears  FROM Examination LEFT OUTER JOIN Patient ON Examination.PatientId = Patient.Id WHERE        (Patient.Archive = 0) GROUP BY Patient.Id, Patient.FirstName, Patient.LastName, Patient.Gender, Patient.DateOfBirth, Patient.Height, Patient.EthnicOrigin, Patient.Factor, Patient.PatientNumber, Patient.Weight, Patient.Smoker, Patient.DateCreated, Patient.BMI, Patient.BSA, patient.PackYears  ORDER BY LastExamDateTime DESC LIMIT {0}", count);

                    using (DbDataReader dataReader = cmd.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            Patient patient = ReadAsEntity(dataReader);
                            patients.Add(patient);
                        }

                        dataReader.Close();
                    }
                }
                conn.Close();
            }

            return patients;
        }


        /// <summary>
        /// Same shape as GetRecentlyAccessed but orders by DateCreated, so patients without
        /// examinations are included. Rows with a null DateCreated sort after every dated row,
        /// because SQLite treats NULL as smallest.
        /// </summary>
        public ICollection<IPatient> GetRecentlyCreated(int count)
        {
            List<IPatient> patients = new List<IPatient>();

            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT Patient.Id, Patient.FirstName, Patient.LastName, Patient.Gender, Patient.DateOfBirth, Patient.Height, Patient.EthnicOrigin, Patient.Factor, Patient.PatientNumber, Patient.Weight, Patient.Smoker, Patient.DateCreated, Patient.BMI, patient.BSA, patient.PackYears FROM Patient WHERE        (Patient.Archive = 0) ORDER BY Patient.DateCreated DESC LIMIT {0}", count);

                    using (DbDataReader dataReader = cmd.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            Patient patient = ReadAsEntity(dataReader);
                            patients.Add(patient);
                        }

                        dataReader.Close();
                    }
                }
                conn.Close();
            }

            return patients;
        }

        /// <summary>
        /// Matches the text anywhere in the patient number, first name or last name.
        /// </summary>
        public ICollection<IPatient> Find(string searchText)
        {
            List<IPatient> patients = new List<IPatient>();

            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // A lone asterisk matches every live patient. Any other text is wrapped in
                    // percent signs, so "mit" becomes "%mit%" and matches "Smith". A null
                    // searchText concatenates to "%%", which also matches every non-null value.
                    // Percent or underscore typed by the user still act as LIKE wildcards.
                    if (searchText == "*")
                    {
                        searchText = "%";
                    }
                    else
                    {
                        searchText = "%" + searchText + "%";
                    }
                    // SQLite's LIKE ignores case for ASCII letters, so "smi" also finds "Smith".
                    cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE (Archive = 0) AND ((PatientNumber LIKE @patientNumber) OR (FirstName LIKE @firstName) OR (LastName LIKE @lastName))", AllFields, TableName);

                    cmd.Parameters.Add(CreateParameter("@patientNumber", searchText));
                    cmd.Parameters.Add(CreateParameter("@firstName", searchText));
                    cmd.Parameters.Add(CreateParameter("@lastName", searchText));

                    using (DbDataReader dataReader = cmd.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            Patient patient = ReadAsEntity(dataReader);
                            patients.Add(patient);
                        }

                        dataReader.Close();
                    }
                }
                conn.Close();
            }

            return patients;
        }

        /// <summary>
        /// Opens a connection and runs a query without reading any rows. A missing database file or
        /// table therefore surfaces as an exception to the caller.
        /// </summary>
        public void Test()
        {
            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT * FROM Patient");

                    using (DbDataReader dataReader = cmd.ExecuteReader())
                    {

                        dataReader.Close();
                    }
                }
                conn.Close();
            }
        }
        public void Add(LorveTor.Business.IPatient entity)
        {
            if (entity.DateCreated == null)
            {
                entity.DateCreated = DateTime.Now;
            }
            using (DbConnection conn = CreateConnection())
            {

                conn.Open();
                using (DbCommand selectCmd = conn.CreateCommand())
                {
                    // This select only gives the adapter the table's schema and tells whether the
                    // id is taken. A new entity whose PatientId has not been assigned yet normally
                    // matches no row.
                    selectCmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey",
                        AllFields, TableName, PrimaryKeyField);

                    selectCmd.Parameters.Add(CreateParameter("@primaryKey", entity.PatientId));

                    using (DbDataAdapter adapter = Factory.CreateDataAdapter())
                    {
                        DataTable table = new DataTable();

                        if (adapter != null)
                        {
                            adapter.SelectCommand = selectCmd;
                            adapter.Fill(table);

                            using (DbCommandBuilder cmdBuilder = Factory.CreateCommandBuilder())
                            {
                                if (cmdBuilder != null)
                                {
                                    cmdBuilder.DataAdapter = adapter;
                                    cmdBuilder.ConflictOption = ConflictOption.CompareRowVersion;
                                    // The builder derives the INSERT from the SELECT * schema that
                                    // the adapter just used.
                                    adapter.InsertCommand = cmdBuilder.GetInsertCommand();
                                }

                                // If a row with this id already exists, nothing is written and
                                // PatientId keeps its value.
                                if (table.Rows.Count == 0)
                                {
                                    DataRow dataRow = table.NewRow();

                                    WriteAsEntity(dataRow, entity);

                                    table.Rows.Add(dataRow);

                                    adapter.Update(table);

                                    // The id is read back on the same open connection straight
                                    // after the insert, and before the connection is closed.
                                    entity.PatientId = (uint)GetLastAutoId(conn);

                                }
                            }
                        }
                    }
                }

                conn.Close();
            }
        }

        /// <summary>
        /// Overwrites every mapped column of the row with this PatientId, including Archive, which
        /// WriteAsEntity sets to 0, so modifying an archived patient makes it live again. The
        /// connection is not opened here: the adapter's Fill opens a closed connection itself and
        /// closes it again afterwards.
        /// </summary>
        public void Modify(LorveTor.Business.IPatient entity)
        {
            using (DbConnection conn = CreateConnection())
            {

                using (DbCommand selectCmd = conn.CreateCommand())
                {
                    // This select has no Archive filter, so archived rows can be modified too.
                    selectCmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey",
                        AllFields, TableName, PrimaryKeyField);

                    selectCmd.Parameters.Add(CreateParameter("@primaryKey", entity.PatientId));

                    using (DbDataAdapter adapter = Factory.CreateDataAdapter())
                    {
                        DataTable table = new DataTable();

                        if (adapter != null)
                        {
                            adapter.SelectCommand = selectCmd;
                            adapter.Fill(table);

                            using (DbCommandBuilder cmdBuilder = Factory.CreateCommandBuilder())
                            {
                                if (cmdBuilder != null)
                                {
                                    cmdBuilder.DataAdapter = adapter;
                                    cmdBuilder.ConflictOption = ConflictOption.CompareRowVersion;
                                    adapter.UpdateCommand = cmdBuilder.GetUpdateCommand();
                                }

                                // Assumes the row exists. If no row has this id, Rows[0] throws
                                // IndexOutOfRangeException before any write.
                                DataRow dataRow = table.Rows[0];

                                WriteAsEntity(dataRow, entity);

                                adapter.Update(table);

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Soft delete: the row stays in place, with its examinations still pointing at it, but
        /// every Archive-filtered read skips it. Deleting an id that does not exist changes zero
        /// rows without an error.
        /// </summary>
        public void Delete(LorveTor.Business.IPatient entity)
        {

            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format("UPDATE {0} SET Archive=1 WHERE {1} = @primaryKey",
                        TableName, PrimaryKeyField);

                    cmd.Parameters.Add(CreateParameter("@primaryKey", entity.PatientId));

                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }

        }
        /// <summary>
        /// Holds nothing to release, because each method creates and disposes its own connection.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        /// <summary>
        /// Returns the first live patient with exactly this number, or null. The query has no ORDER
        /// BY, so when several live rows share a number, which one is returned is not defined.
        /// </summary>
        public IPatient GetByPatientNumber(string patientNumber)
        {
            Patient patient = null;

            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @value AND (Archive = 0)",
                        AllFields, TableName, PatientNumberField);

                    cmd.Parameters.Add(CreateParameter("@value", patientNumber));

                    using (DbDataReader dataReader = cmd.ExecuteReader())
                    {
                        if (dataReader.Read())
                        {
                            patient = ReadAsEntity(dataReader);
                        }

                        dataReader.Close();
                    }
                }
                conn.Close();
            }

            return patient;
        }

        /// <summary>
        /// Exact match on both names and date of birth. The date parameter is compared with the
        /// stored value as stored, so a time part or a different storage format will stop a match.
        /// </summary>
        public IPatient GetByNameDob(string firstname, string lastname, DateTime dob)
        {
            Patient patient = null;

            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @firstName AND {3} = @lastName AND {4} = @dob AND (Archive = 0)",
                        AllFields, TableName, "FirstName", "LastName", "DateOfBirth");

                    cmd.Parameters.Add(CreateParameter("@firstName", firstname));
                    cmd.Parameters.Add(CreateParameter("@lastName", lastname));
                    cmd.Parameters.Add(CreateParameter("@dob", dob));

                    using (DbDataReader dataReader = cmd.ExecuteReader())
                    {
                        if (dataReader.Read())
                        {
                            patient = ReadAsEntity(dataReader);
                        }
                    }
                }
                conn.Close();
            }

            return patient;
        }

        /// <summary>
        /// Like GetByNameDob but also requires the patient number to match, which narrows the
        /// choice when names and birth dates repeat.
        /// </summary>
        public IPatient GetByNameDobPatNum(string firstname, string lastname, DateTime dob, string patnum)
        {
            Patient patient = null;

            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @firstName AND {3} = @lastName AND {4} = @dob AND {5} = @patientNumber AND (Archive = 0)",
                        AllFields, TableName, "FirstName", "LastName", "DateOfBirth", PatientNumberField);

                    cmd.Parameters.Add(CreateParameter("@firstName", firstname));
                    cmd.Parameters.Add(CreateParameter("@lastName", lastname));
                    cmd.Parameters.Add(CreateParameter("@dob", dob));
                    cmd.Parameters.Add(CreateParameter("@patientNumber", patnum));

                    using (DbDataReader dataReader = cmd.ExecuteReader())
                    {
                        if (dataReader.Read())
                        {
                            patient = ReadAsEntity(dataReader);
                        }
                    }
                }
                conn.Close();
            }

            return patient;
        }

        /// <summary>
        /// Finds a live patient by date of birth plus a creation time that falls strictly within
        /// one millisecond on either side of DateCreated.
        /// </summary>
        public IPatient GetByDobDoc(DateTime dob, DateTime DateCreated)
        {
            Patient patient = null;

            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @dob AND {3} > @docmin AND {3} < @docmax AND (Archive = 0)",
                        AllFields, TableName, "DateOfBirth", "DateCreated");

                    cmd.Parameters.Add(CreateParameter("@dob", dob));
                    // Both bounds are turned into local time. A value of Unspecified kind is
                    // treated as UTC and shifted by the local offset, while a Local value is left
                    // unchanged. The window is open at both ends, so a DateCreated of 10:00:00.000
                    // matches stored times above 09:59:59.999 and below 10:00:00.001.
                    cmd.Parameters.Add(CreateParameter("@docmin", DateCreated.AddMilliseconds(-1).ToLocalTime()));
                    cmd.Parameters.Add(CreateParameter("@docmax", DateCreated.AddMilliseconds(1).ToLocalTime()));
                    using (DbDataReader dataReader = cmd.ExecuteReader())
                    {
                        if (dataReader.Read())
                        {
                            patient = ReadAsEntity(dataReader);
                        }
                    }
                }
                conn.Close();
            }

            return patient;
        }

        #region Implementation.

        /// <summary>
        /// Builds a Patient from the reader's current row, reading columns by name so that column
        /// order does not matter. Every mapped column except PackYears must be present in the
        /// result.
        /// </summary>
        protected Patient ReadAsEntity(DbDataReader dataReader)
        {
            Patient patient = new Patient(CurrentValueSet);
                        
            patient.PatientId = Convert.ToUInt32(dataReader[PrimaryKeyField]);
            patient.FirstName = dataReader["FirstName"].ToString();
            patient.LastName = dataReader["LastName"].ToString();
            patient.PatientNumber = dataReader[PatientNumberField].ToString();
            patient.Gender = (Gender)Convert.ToInt32(dataReader["Gender"]);
            patient.DateOfBirth = Convert.ToDateTime(dataReader["DateOfBirth"]);
            // Height and Factor pass through decimal before becoming float, so integer and real
            // storage both convert.
            patient.Height = (float)Convert.ToDecimal(dataReader["Height"]);
            patient.EthnicOrigin = (EthnicOrigin)dataReader["EthnicOrigin"];
            patient.Factor = (float)Convert.ToDecimal(dataReader["Factor"]);
            patient.Smoker = (Smoker)Convert.ToInt32(dataReader["Smoker"]);
            // A missing weight becomes 0 rather than an error.
            if (dataReader["Weight"] == DBNull.Value)
            {
                patient.Weight = 0.0f;
            }
            else
            {
                patient.Weight = (float)Convert.ToDecimal(dataReader["Weight"]);
            }
            // DateCreated stays nullable on the entity, which lets Add tell an undated patient
            // apart from one that has a date.
            if (dataReader["DateCreated"] == DBNull.Value)
            {
                patient.DateCreated = null;
            }
            else
            {
                patient.DateCreated = Convert.ToDateTime(dataReader["DateCreated"]);
            }

            // PackYears is read only when its column is not at ordinal 0. In the two explicit
            // column lists above it comes last, so the block runs for those queries.
            if (dataReader.GetOrdinal("PackYears") > 0)
            {
                if (dataReader["PackYears"] == DBNull.Value)
                {
                    patient.PackYears = 0;
                }
                else
                {
                    // The decimal is cast to ushort, so any fraction is dropped: 12.7 becomes 12.
                    patient.PackYears = (ushort)Convert.ToDecimal(dataReader["PackYears"]);
                }
            }

            return patient;
        }

        /// <summary>
        /// Copies the entity into a row that Add or Modify then sends through the adapter. The Id
        /// column is not written, so the key comes from the existing row in Modify and from the
        /// database in Add.
        /// </summary>
        protected void WriteAsEntity(DataRow dataRow, IPatient entity)
        {
            dataRow["FirstName"] = entity.FirstName;
            dataRow["LastName"] = entity.LastName;
            dataRow[PatientNumberField] = entity.PatientNumber;
            dataRow["Gender"] = entity.Gender;
            dataRow["DateOfBirth"] = entity.DateOfBirth;
            dataRow["Height"] = entity.Height;
            dataRow["EthnicOrigin"] = entity.EthnicOrigin;
            dataRow["Factor"] = entity.Factor;
            // Written rows are always live. This is also why Modify clears an earlier archive.
            dataRow["Archive"] = 0;

            dataRow["Weight"] = entity.Weight;
            dataRow["Smoker"] = entity.Smoker;
            if (entity.DateCreated == null)
            {
                // A null date is stored as a database NULL, which ReadAsEntity reads back as null.
                dataRow["DateCreated"] = DBNull.Value;
            }
            else
            {
                dataRow["DateCreated"] = entity.DateCreated;
            }

            // BMI and BSA are stored as given by the entity, while ReadAsEntity does not read them
            // back.
            dataRow["BMI"] = entity.BMI;
            dataRow["BSA"] = entity.BSA;
            dataRow["PackYears"] = entity.PackYears;
        }

        #endregion
    }
}
