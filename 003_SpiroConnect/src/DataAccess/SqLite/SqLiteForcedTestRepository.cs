/*
 * Maps forced spirometry tests between a SQLite table and ITest objects. Each read runs a SELECT
 * and turns every row into a SpirometryForcedTest through ReadAsEntity. ReadAsEntity turns numeric
 * columns into measurements and the two blob columns into curve and pulse lists. Writes fill a
 * DataTable through a data adapter, copy the entity into a row with WriteAsEntity, and let a
 * command builder generate the INSERT or UPDATE. Deleting only sets Archive to 1, so archived rows
 * stay in the table, and the list queries and the serial-number lookup skip them. The blob packers
 * and unpackers must be used in matching pairs, because each fixes the byte layout the other
 * expects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using SpiroConnect.Common.DataAccess;

namespace SpiroConnect.DataAccess.SqLite
{
    /// <summary>
    /// Each public data method creates its own connection from the base class and disposes it
    /// before returning, so no connection or reader is kept between calls and the methods can be
    /// called in any order.
    /// </summary>
    public class SqLiteForcedTestRepository : SqLiteRepositoryBase, IForcedTestRepository
    {
        private const string TableName = "ForcedTest";
        /// <summary>
        /// Every query selects all columns, so ReadAsEntity finds values by column name and not by
        /// position, and the row's column count depends on the table's current schema.
        /// </summary>
        private const string AllFields = "*";
        private const string PrimaryKeyField = "ForcedTestId";

        #region Constructors
        /// <summary>
        /// Only the database file path is kept, in the base class; the connection and the SQLite
        /// provider objects come from the base class's CreateConnection and Factory.
        /// </summary>
        public SqLiteForcedTestRepository(string databaseFilePath)
            : base(databaseFilePath)
        { }
        #endregion

        #region IForcedTestRepository Members

        /// <summary>
        /// This method gets the test corresponding to the given primary key.
        /// </summary>
        /// <param name="id">The primary key.</param>
        /// <returns>A <see cref="ITest"/> entity.</returns>
        public ITest GetById(uint id)
        {
            // Stays null when no row has the key, so callers must check for null.
            ITest result = null;

            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    // Unlike the list queries, this SELECT has no Archive filter, so a test
                    // removed with Delete can still be loaded by its key.
                    command.CommandText =
                        string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey", AllFields,
                                      TableName, PrimaryKeyField);

                    command.Parameters.Add(CreateParameter("@primaryKey", id));

                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        // Only the first row is read; the key column should match at most one row.
                        if (reader.Read())
                        {
                            result = ReadAsEntity(reader);
                        }
                    }
                }
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// This method returns all the entities.
        /// </summary>
        /// <returns>An <see cref="System.Collections.Generic.ICollection{ITest}"/> of entities.</returns>
        public ICollection<ITest> GetAll()
        {
            IList<ITest> list = new List<ITest>();
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    // Rows with Archive set to 1 are the ones Delete has removed, so they are left
                    // out here.
                    command.CommandText =
                        string.Format("SELECT {0} FROM {1} WHERE (Archive = 0)", AllFields, TableName);

                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ITest entity = ReadAsEntity(reader);
                            list.Add(entity);
                        }
                    }
                }
                connection.Close();
            }
            return list;
        }

        /// <summary>
        /// Returns the UnitSN of the newest non-archived test that has one. Returns "0" when the
        /// table has no such row.
        /// </summary>
        public string GetLatestSN()
        {
            ITest last = null;
            DateTime lastDate = DateTime.MinValue;
            // "0" is what callers get when there are no rows or when no row read has a serial
            // number.
            string result = "0";
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        string.Format("SELECT {0} FROM {1} WHERE (Archive = 0)", AllFields, TableName);

                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ITest item = ReadAsEntity(reader);

                            // The comparison is strict, so when two tests share the same DateTime,
                            // the one read first is kept. The SELECT has no ORDER BY, so that
                            // depends on the order the database returns rows in.
                            if (item.DateTime > lastDate)
                            {
                                last = item;
                                lastDate = last.DateTime;
                                // A newer test without a serial still becomes the latest but
                                // leaves the older serial in place. For example, A at 10:00 with
                                // "X", then B at 11:00 with null, gives "X".
                                if (last.UnitSN != null)
                                {
                                    result = last.UnitSN;
                                }
                            }
                        }
                    }
                }
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// This method returns all entities for a given examination ID.
        /// </summary>
        /// <param name="examId">The examination ID.</param>
        /// <returns>A <see cref="IEnumerable{ITest}"/> of objects.</returns>
        public IEnumerable<ITest> GetByExamId(uint examId)
        {
            IList<ITest> list = new List<ITest>();
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    // Archived tests are excluded, so an exam whose tests were all deleted gives
                    // an empty list, not null.
                    command.CommandText =
                        string.Format("SELECT {0} FROM {1} WHERE (Archive = 0) AND (ExaminationId = @examId)", AllFields, TableName);

                    command.Parameters.Add(CreateParameter("@examId", examId));

                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ITest entity = ReadAsEntity(reader);
                            list.Add(entity);
                        }
                    }
                }
                connection.Close();
            }
            return list;
        }

        /// <summary>
        /// This method returns all entities for a given patient ID and for a given examination time period.
        /// </summary>
        /// <param name="patientId">The patient ID.</param>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <returns>A <see cref="IEnumerable{ITest}"/> of objects.</returns>
        public IEnumerable<ITest> GetByPatientForDates(uint patientId, DateTime startDate, DateTime endDate)
        {
            IList<ITest> list = new List<ITest>();
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    // BETWEEN includes both ends, so tests at exactly startDate or endDate are
                    // returned. The comparison runs on DateTime values as SQLite stores them.
                    command.CommandText =
                        string.Format("SELECT {0} FROM {1} WHERE (Archive = 0) AND (PatientID = @patientId) AND (DateTime BETWEEN @startDate AND @endDate)",
                        AllFields, TableName);
                    command.CommandType = CommandType.Text;

                    command.Parameters.Add(CreateParameter("@patientID", patientId));
                    command.Parameters.Add(CreateParameter("@startDate", startDate));
                    command.Parameters.Add(CreateParameter("@endDate", endDate));

                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ITest entity = ReadAsEntity(reader);
                            list.Add(entity);
                        }
                    }
                }
                connection.Close();
            }
            return list;
        }

        /// <summary>
        /// This method adds the given entity to the datasource.
        /// </summary>
        /// <param name="entity">A <see cref="ITest"/> entity.</param>
        public void Add(ITest entity)
        {
            // Inserts only when no row with the entity's current Id exists. After a successful
            // insert, the generated key is written back into entity.Id.
            using (var connection = CreateConnection())
            {
                connection.Open();
                // create a command objectthat will return the test 
                // with the given PK
                using (var selectCommand = connection.CreateCommand())
                {
                    selectCommand.CommandText =
                        string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey", AllFields,
                                      TableName, PrimaryKeyField);

                    // The lookup ignores Archive, so an archived row with this Id also counts as
                    // existing and blocks the insert.
                    selectCommand.Parameters.Add(CreateParameter("@primaryKey", entity.Id));

                    // hand the select command to the data adapter
                    using (var dataAdapter = Factory.CreateDataAdapter())
                    {
                        // Fill gives the table the real column schema even when no row matches, so
                        // WriteAsEntity can set columns by name on a new row.
                        var dataTable = new DataTable();

                        // If the factory returns no adapter, nothing is written and entity.Id is
                        // left unchanged.
                        if (dataAdapter != null)
                        {
                            dataAdapter.SelectCommand = selectCommand;

                            // read the data
                            dataAdapter.Fill(dataTable);

                            using (var commandBuilder = Factory.CreateCommandBuilder())
                            {
                                if (commandBuilder != null)
                                {
                                    // The builder derives the INSERT from the adapter's SELECT, so
                                    // it covers every column that "*" returned.
                                    commandBuilder.DataAdapter = dataAdapter;
                                    commandBuilder.ConflictOption = ConflictOption.CompareRowVersion;
                                    dataAdapter.InsertCommand = commandBuilder.GetInsertCommand();
                                }

                                // If the row already exists, this method changes nothing; Modify
                                // is the path for updating it.
                                if (dataTable.Rows.Count == 0) // add new
                                {
                                    var insertRow = dataTable.NewRow();

                                    WriteAsEntity(insertRow, entity);

                                    // Update sends the single Added row through the generated
                                    // InsertCommand. Then the key is read back by passing the same
                                    // connection that ran the insert to GetLastAutoId.
                                    dataTable.Rows.Add(insertRow);

                                    // update all rows...
                                    dataAdapter.Update(dataTable);

                                    // read the automatically generated primary key 
                                    entity.Id = (uint)GetLastAutoId(connection);
                                }
                            }
                        }
                    }
                }

                connection.Close();
            }
        }

        /// <summary>
        /// This method modifies the given entity in the datasource. 
        /// </summary>
        /// <param name="entity">A <see cref="ITest"/> entity.</param>
        public void Modify(ITest entity)
        {
            // The connection is never opened here. DbDataAdapter's Fill and Update open a closed
            // connection themselves and close it again afterwards.
            using (DbConnection connection = CreateConnection())
            {
                // create a command that returns the test 
                // with the given PK
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey", AllFields,
                                      TableName, PrimaryKeyField);

                    command.Parameters.Add(CreateParameter("@primaryKey", entity.Id));

                    // hand the command to the data adapter
                    using (DbDataAdapter dataAdapter = Factory.CreateDataAdapter())
                    {
                        var dataTable = new DataTable();

                        if (dataAdapter != null)
                        {
                            // Loads the stored row by entity.Id, so the adapter later sees it as
                            // Modified and not Added.
                            dataAdapter.SelectCommand = command;

                            // read the data
                            dataAdapter.Fill(dataTable);

                            using (DbCommandBuilder commandBuilder = Factory.CreateCommandBuilder())
                            {
                                if (commandBuilder != null)
                                {
                                    commandBuilder.DataAdapter = dataAdapter;
                                    commandBuilder.ConflictOption = ConflictOption.CompareRowVersion;
                                    // The UPDATE is built from the same SELECT. Rewriting every
                                    // mapped column means any measurement missing from the entity
                                    // is stored as NULL, or false for Cough.
                                    dataAdapter.UpdateCommand = commandBuilder.GetUpdateCommand();
                                }

                                // get update row
                                DataRow updateRow = dataTable.Rows[0];

                                // update & save changes
                                WriteAsEntity(updateRow, entity);
                                // WriteAsEntity also sets Archive to 0, so modifying an archived
                                // test makes it visible in the list queries again.
                                dataAdapter.Update(dataTable);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts every row, archived ones included, so the count can be higher than
        /// GetAll().Count.
        /// </summary>
        public uint CountTests()
        {
            // SELECT Count(*) FROM table
            uint result = 0;
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = $"SELECT Count(*) FROM {TableName}";
                    // SQLite returns COUNT as a boxed 64-bit integer. It must be unboxed as long
                    // before narrowing to uint; unboxing straight to uint would throw
                    // InvalidCastException.
                    result = (uint)((long)command.ExecuteScalar());
                }
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// This method deletes the given entity from the datasource.
        /// </summary>
        /// <param name="entity">A <see cref="ITest"/> entity.</param>
        public void Delete(ITest entity)
        {
            // The row is kept and only flagged as archived. The list queries filter on that flag,
            // while GetById and CountTests still see the row.
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                // create a command that deletes the test 
                // with the given PK
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        string.Format("UPDATE {0} SET Archive=1 WHERE {1} = @primaryKey",
                            TableName, PrimaryKeyField);

                    command.Parameters.Add(CreateParameter("@primaryKey", entity.Id));

                    command.ExecuteNonQuery();
                }
                connection.Close();
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// The repository holds no open connection or other resource between calls, so there is
        /// nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        /// <summary>
        /// Builds a SpirometryForcedTest from the current reader row. Every non-NULL numeric column
        /// becomes a measurement, and the blob and flag columns become properties. Optional columns
        /// are read only when the row appears to have them.
        /// </summary>
        protected ITest ReadAsEntity(DbDataReader dataReader)
        {
            // These four columns go through Convert, and Convert throws on DBNull, so they must
            // never be NULL in stored rows.
            var spirometryCurveTest = new SpirometryForcedTest
            {
                ExaminationId = Convert.ToUInt32(dataReader["ExaminationId"]),
                PatientId = Convert.ToUInt32(dataReader["PatientId"]),
                DateTime = Convert.ToDateTime(dataReader["DateTime"]),
                Stage = Convert.ToUInt16(dataReader["Stage"])
            };

            // The object is handled as its SpirometryTest base from here on, so the measurement
            // list and the later properties are those of the base type.
            SpirometryTest spirometryTest1 = spirometryCurveTest;

            // Each call appends a measurement or skips a NULL column, so the Measurements list
            // follows the order of these calls.
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fev1, dataReader["Fev1"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fvc, dataReader["Fvc"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fev075, dataReader["Fev075"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fev3, dataReader["Fev3"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fev6, dataReader["Fev6"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Pef, dataReader["Pef"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fef25, dataReader["Fef25"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fef50, dataReader["Fef50"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fef75, dataReader["Fef75"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fef2575, dataReader["Fef2575"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fiv1, dataReader["Fiv1"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fivc, dataReader["Fivc"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Pif, dataReader["Pif"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fif25, dataReader["Fif25"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fif50, dataReader["Fif50"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fif75, dataReader["Fif75"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Met2575, dataReader["Met2575"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fet, dataReader["Fet"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Ev, dataReader["Ev"]);

            // MeC is not stored as its own column; it is rebuilt on every read as Ev as a
            // percentage of Fvc, e.g. Ev 0.15 and Fvc 3.0 give 5.0. Without Ev or Fvc it stays
            // NULL, so no MeC measurement is added.
            var mec = dataReader["Ev"] == DBNull.Value || dataReader["Fvc"] == DBNull.Value ? DBNull.Value : (object)((Convert.ToDouble(dataReader["Ev"]) / Convert.ToDouble(dataReader["Fvc"])) * 100.0);
            AddDataRowValue(spirometryTest1, SpirometryParameter.EvPerc, mec);
            AddDataRowValue(spirometryTest1, SpirometryParameter.PeakTime, dataReader["PeakTime"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Last500v, dataReader["Last500v"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fev075Fvc, dataReader["Fev075Fvc"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fev1Fvc, dataReader["Fev1Fvc"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fev3Fvc, dataReader["Fev3Fvc"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fev075Fev6, dataReader["Fev075Fev6"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fev1Fev6, dataReader["Fev1Fev6"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fef50Fvc, dataReader["Fef50Fvc"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fef2575Fvc, dataReader["Fef2575Fvc"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Fir, dataReader["Fir"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.R50, dataReader["R50"]);
            AddDataRowValue(spirometryTest1, SpirometryParameter.Mvv, dataReader["Mvv"]);

            AddDataRowValue(spirometryTest1, SpirometryParameter.PossibleCough, dataReader["Cough"]);

            var forcedTest = spirometryTest1;

            // UserBest and Cough go through Convert.ToBoolean, which throws on DBNull, so these
            // columns must be non-NULL.
            forcedTest.IsUserBest = Convert.ToBoolean(dataReader["UserBest"]);

            forcedTest.Id = Convert.ToUInt32(dataReader[PrimaryKeyField]);
            forcedTest.Cough = Convert.ToBoolean(dataReader["Cough"]);
            // ForceGoodQuality and Excluded are cast directly, so the provider must return a boxed
            // bool for them. A NULL leaves the property at its default.
            var dbValue = dataReader["ForceGoodQuality"];
            if (dbValue.GetType() !=typeof(DBNull))
            {
                forcedTest.ForceGoodQuality =(bool)dbValue;
            }
            dbValue = dataReader["Excluded"];
            if (dbValue.GetType() != typeof(DBNull))
            {
                forcedTest.Excluded = (bool)dbValue;
            }
            // The curve blob uses the 12-bytes-per-point layout that LiveDataToBytes writes; NULL
            // leaves LiveData as the constructor set it.
            if (dataReader["LoopData"].GetType() != typeof(DBNull))
            {
                forcedTest.LiveData = BytesToLiveData((byte[])dataReader["LoopData"]);
            }
            if (dataReader["PulseData"].GetType() != typeof(DBNull))
            {
                forcedTest.PulseData = BytesToPulseData((byte[])dataReader["PulseData"]);
            }
            // The newer columns are read only when UnitSN's ordinal is above 0 and the row has at
            // least 49 columns. Otherwise the five timing and plateau measurements, UnitSN and
            // FirmwareVersion stay unset.
            if (dataReader.GetOrdinal("UnitSN") > 0 && dataReader.FieldCount >= 49)
            {
                // These measurements are appended after Cough, so they come last in Measurements.
                if (dataReader["TimeToPEF"].GetType()!=typeof(DBNull))
                {
                    AddDataRowValue(spirometryTest1, SpirometryParameter.TimeToPef, dataReader["TimeToPEF"]);
                }

                if (dataReader["PrevMIF"].GetType() != typeof(DBNull))
                {
                    AddDataRowValue(spirometryTest1, SpirometryParameter.PreviousMIF, dataReader["PrevMIF"]);
                }

                if (dataReader["PlateauDetected"].GetType() != typeof(DBNull))
                {
                    AddDataRowValue(spirometryTest1, SpirometryParameter.PlateauDetected, dataReader["PlateauDetected"]);
                }

                if (dataReader["LoopStartTime"].GetType() != typeof(DBNull))
                {
                    AddDataRowValue(spirometryTest1, SpirometryParameter.LoopStartTime, dataReader["LoopStartTime"]);
                }

                if (dataReader["HesitationTime"].GetType() != typeof(DBNull))
                {
                    AddDataRowValue(spirometryTest1, SpirometryParameter.HesitationTime, dataReader["HesitationTime"]);
                }

                if (dataReader["UnitSN"].GetType() != typeof(DBNull))
                {
                    forcedTest.UnitSN = Convert.ToString(dataReader["UnitSN"]);
                }

                if (dataReader["FirmwareVersion"].GetType() != typeof(DBNull))
                {
                    forcedTest.FirmwareVersion = Convert.ToString(dataReader["FirmwareVersion"]);
                }
            }
            // DongleMAC is checked apart from the 49-column block: it needs only a positive
            // ordinal and a non-NULL value.
            if (dataReader.GetOrdinal("DongleMAC") > 0 && dataReader["DongleMAC"].GetType() != typeof(DBNull))
            {
                forcedTest.DongleMAC = Convert.ToString(dataReader["DongleMAC"]);
            }
            return forcedTest;
        }

        /// <summary>
        /// Copies an ITest into a DataRow for Add and Modify. Each measurement column gets its
        /// value, DBNull or false from SetDataRowValue, and the plain properties are written as
        /// they are.
        /// </summary>
        protected void WriteAsEntity(DataRow dataRow, ITest entity)
        {
            dataRow["ExaminationId"] = entity.ExaminationId;
            dataRow["PatientId"] = entity.PatientId;
            dataRow["DateTime"] = Convert.ToDateTime(entity.DateTime);
            dataRow["Stage"] = entity.Stage;
            // Every write resets the archive flag, so a row saved through Add or Modify is always
            // visible to the list queries.
            dataRow["Archive"] = 0;
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fev075, "Fev075");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fev1, "Fev1");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fev3, "Fev3");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fev6, "Fev6");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fvc, "Fvc");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Pef, "Pef");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fef25, "Fef25");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fef50, "Fef50");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fef75, "Fef75");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fef2575, "Fef2575");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fiv1, "Fiv1");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fivc, "Fivc");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Pif, "Pif");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fif25, "Fif25");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fif50, "Fif50");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fif75, "Fif75");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Met2575, "Met2575");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fet, "Fet");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Ev, "Ev");
            SetDataRowValue(dataRow, entity, SpirometryParameter.PeakTime, "PeakTime");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Last500v, "Last500v");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fev075Fvc, "Fev075Fvc");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fev1Fvc, "Fev1Fvc");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fev3Fvc, "Fev3Fvc");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fev075Fev6, "Fev075Fev6");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fev1Fev6, "Fev1Fev6");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fef50Fvc, "Fef50Fvc");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fef2575Fvc, "Fef2575Fvc");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fir, "Fir");
            SetDataRowValue(dataRow, entity, SpirometryParameter.R50, "R50");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Mvv, "Mvv");
            // PossibleCough is stored in the boolean Cough column; ReadAsEntity turns it back into
            // 1.0 or 0.0.
            SetDataRowValue(dataRow, entity, SpirometryParameter.PossibleCough, "Cough");
            // The blob columns and UserBest are written only for SpirometryTest entities. For
            // other ITest types, these columns keep the row's current values, or the table
            // defaults on a new row.
            var spirometryCurveTest = entity as SpirometryTest;
            if (spirometryCurveTest != null)
            {
                dataRow["LoopData"] = LiveDataToBytes(spirometryCurveTest.LiveData);
                dataRow["PulseData"] = PulseDataToBytes(spirometryCurveTest.PulseData);
                dataRow["UserBest"] = spirometryCurveTest.IsUserBest;
            }
            SetDataRowValue(dataRow, entity, SpirometryParameter.TimeToPef, "TimeToPEF");
            SetDataRowValue(dataRow, entity, SpirometryParameter.PreviousMIF, "PrevMIF");
            SetDataRowValue(dataRow, entity, SpirometryParameter.PlateauDetected, "PlateauDetected");
            SetDataRowValue(dataRow, entity, SpirometryParameter.LoopStartTime, "LoopStartTime");
            SetDataRowValue(dataRow, entity, SpirometryParameter.HesitationTime, "HesitationTime");
            // These properties are written with no NULL mapping, unlike the measurement columns
            // handled by SetDataRowValue.
            dataRow["UnitSN"] = entity.UnitSN;
            dataRow["FirmwareVersion"] = entity.FirmwareVersion;
            dataRow["ForceGoodQuality"] = entity.ForceGoodQuality;
            dataRow["Excluded"] = entity.Excluded;
            dataRow["DongleMAC"] = entity.DongleMAC;
        }

        /// <summary>
        /// Packs each uint into 4 bytes in BitConverter's platform byte order. For example, 3
        /// values give a 12-byte array, and BytesToPulseData reads it back.
        /// </summary>
        public byte[] PulseDataToBytes(IList<uint> liveDataList)
        {
            var result = new byte[4 * liveDataList.Count];
            uint offset = 0;
            foreach (var p in liveDataList)
            {
                // CopyTo writes at the running offset, so value n lands at bytes 4n to 4n+3.
                BitConverter.GetBytes(p).CopyTo(result, offset);
                offset += 4;
            }
            return result;
        }

        /// <summary>
        /// Packs each point as Time, Flow, Volume at 4 bytes each. For example, 2 points give 24
        /// bytes, with the second point's Time at offset 12. BytesToLiveData must read the fields
        /// in the same order.
        /// </summary>
        public byte[] LiveDataToBytes(IList<LiveDataPoint> liveDataList)
        {
            // The fixed 12 bytes per point only fits when all three fields convert to 4-byte
            // values, matching the ToInt32 reads in BytesToLiveData.
            var result = new byte[12 * liveDataList.Count];
            uint offset = 0;
            foreach (var p in liveDataList)
            {
                BitConverter.GetBytes(p.Time).CopyTo(result, offset);
                offset += 4;
                BitConverter.GetBytes(p.Flow).CopyTo(result, offset);
                offset += 4;
                BitConverter.GetBytes(p.Volume).CopyTo(result, offset);
                offset += 4;
            }
            return result;
        }
        /// <summary>
        /// Reverses PulseDataToBytes; an empty array gives an empty list.
        /// </summary>
        public IList<uint> BytesToPulseData(byte[] data)
        {
            var result = new List<uint>();
            // The array length must be a multiple of 4. With 1 to 3 bytes left over, the last
            // ToUInt32 call throws ArgumentException.
            for (int i = 0; i < data.Length; i += 4)
            {
                var value = BitConverter.ToUInt32(data, i);
                result.Add(value);
            }
            return result;
        }

        /// <summary>
        /// Reverses LiveDataToBytes, taking 12 bytes per point in Time, Flow, Volume order. An
        /// empty array gives an empty list.
        /// </summary>
        public IList<LiveDataPoint> BytesToLiveData(byte[] data)
        {
            var result = new List<LiveDataPoint>();
            var offset = 0;
            // The loop checks only the start offset. The length must be a multiple of 12, or a
            // ToInt32 call near the end throws ArgumentException.
            while (offset < data.Length)
            {
                var liveDataPoint = new LiveDataPoint();
                liveDataPoint.Time = BitConverter.ToInt32(data, offset);
                offset += 4;
                liveDataPoint.Flow = BitConverter.ToInt32(data, offset);
                offset += 4;
                liveDataPoint.Volume = BitConverter.ToInt32(data, offset);
                offset += 4;
                result.Add(liveDataPoint);
            }
            return result;
        }

        /// <summary>
        /// Sets the value of the given <see cref="DataRow"/>.
        /// </summary>
        /// <param name="dataRow">The <see cref="DataRow"/>.</param>
        /// <param name="entity">The <see cref="ITest"/>.</param>
        /// <param name="parameter">The <see cref="SpirometryParameter"/>.</param>
        /// <param name="columnName">The column name as a <see cref="string"/>.</param>
        private static void SetDataRowValue(DataRow dataRow, ITest entity, SpirometryParameter parameter, string columnName)
        {
            // Matches on the enum value cast to uint. Only the first measurement with that Id is
            // used; later duplicates are ignored.
            var measurement = entity.Measurements.FirstOrDefault(m => m.Id == (uint)parameter);
            if (measurement != null)
            {
                // Cough is boolean: any value above 0 stores true, and 0 or a negative value
                // stores false.
                if (parameter == SpirometryParameter.PossibleCough)
                {
                    if (Convert.ToDecimal(measurement.Value) > 0)
                    {
                        dataRow[columnName] = true;
                    }
                    else
                    {
                        dataRow[columnName] = false;
                    }

                }
                else
                {
                    // Values are stored as decimal. NaN, infinity or a magnitude beyond decimal's
                    // range makes Convert.ToDecimal throw OverflowException.
                    dataRow[columnName] = Convert.ToDecimal(measurement.Value);
                }
            }
            else
            {
                // A missing cough measurement stores false rather than NULL, so the Cough and
                // UserBest reads in ReadAsEntity never see DBNull for this column.
                if (parameter == SpirometryParameter.PossibleCough)
                {
                    dataRow[columnName] = false;
                }
                else
                {
                    dataRow[columnName] = DBNull.Value;
                }
            }
        }

        /// <summary>
        /// Adds a <see cref="SpirometryMeasurement"/> to the <see cref="ITest"/>.
        /// </summary>
        /// <param name="entity">The <see cref="ITest"/>.</param>
        /// <param name="parameter">The <see cref="SpirometryParameter"/>.</param>
        /// <param name="dbValue">The value to be added.</param>
        private static void AddDataRowValue(ITest entity, SpirometryParameter parameter, object dbValue)
        {
            // A NULL column adds no measurement at all, so callers see the parameter as absent,
            // not as zero.
            if (dbValue == DBNull.Value)
            {
                return;
            }

            // Nothing checks for duplicates: every call appends one more measurement, and booleans
            // convert to 1.0 or 0.0.
            entity.Measurements.Add(new SpirometryMeasurement(parameter, Convert.ToDouble(dbValue)));
        }
    }
}
