/*
 * Stores relaxed spirometry tests in the RelaxedTest table and reads them back as
 * SpirometryRelaxedTest objects. Reads run a SELECT on a fresh connection and turn each row into
 * an entity with ReadAsEntity, which adds one measurement per non-null parameter column and
 * decodes the LoopData blob. Writes fill a DataTable with the row matching the entity's Id, let a
 * command builder produce the INSERT or UPDATE, and copy the entity into the row with
 * WriteAsEntity. Live data points are stored as a flat byte array of 12 bytes per point, produced
 * by LiveDataToBytes and parsed by BytesToLiveData.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using SpiroConnect.Common.DataAccess;

namespace SpiroConnect.DataAccess.SqlServerCe
{
    public class SqlServerCeRelaxedTestRepository : SqlServerCeRepositoryBase, IRelaxedTestRepository
    {
        private const string TableName = "RelaxedTest";
        /// <summary>
        /// Every query selects all columns, so ReadAsEntity can read by column name and the command
        /// builder sees the full row when it builds the insert and update commands.
        /// </summary>
        private const string AllFields = "*";
        private const string PrimaryKeyField = "RelaxedTestId";

        public SqlServerCeRelaxedTestRepository(string databaseFilePath) : base(databaseFilePath)
        { }

        #region IRepository<ITest> Members

        /// <summary>
        /// Returns null when no row has the given id. Archived rows are returned too, since this
        /// query has no Archive filter.
        /// </summary>
        public ITest GetById(uint id)
        {
            ITest relaxedTest = null;
            using (var connection = CreateConnection())
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = $"SELECT {AllFields} FROM {TableName} WHERE {PrimaryKeyField} = @primaryKey";
                    command.Parameters.Add(CreateParameter("@primaryKey", id));
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            relaxedTest = ReadAsEntity(reader);
                        }
                    }
                }
                connection.Close();
            }

            return relaxedTest;
        }

        /// <summary>
        /// Only rows with Archive = 0 are returned. An empty table gives an empty list, not null.
        /// </summary>
        public ICollection<ITest> GetAll()
        {
            IList<ITest> relaxedTests = new List<ITest>();
            using (var connection = CreateConnection())
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = $"SELECT {AllFields} FROM {TableName} WHERE (Archive = 0)";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ITest relaxedTest = ReadAsEntity(reader);
                            relaxedTests.Add(relaxedTest);
                        }
                    }
                }
                connection.Close();
            }

            return relaxedTests;
        }

        public IEnumerable<ITest> GetByExamId(uint examId)
        {
            IList<ITest> relaxedTests = new List<ITest>();
            using (var connection = CreateConnection())
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = $"SELECT {AllFields} FROM {TableName} WHERE (Archive = 0) AND (ExaminationId = @examId)";
                    command.Parameters.Add(CreateParameter("@examId", examId));
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ITest relaxedTest = ReadAsEntity(reader);
                            relaxedTests.Add(relaxedTest);
                        }
                    }
                }
                connection.Close();
            }

            return relaxedTests;
        }

        /// <summary>
        /// BETWEEN includes both bounds, so tests stamped exactly at startDate or endDate are
        /// returned. Archived tests are left out.
        /// </summary>
        public IEnumerable<ITest> GetByPatientForDates(uint patientId, DateTime startDate, DateTime endDate)
        {
            IList<ITest> relaxedTests = new List<ITest>();
            using (var connection = CreateConnection())
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = $"SELECT {AllFields} FROM {TableName} WHERE (Archive = 0) AND (PatientID = @patientId) AND (DateTime BETWEEN @startDate AND @endDate)";
                    command.Parameters.Add(CreateParameter("@patientID", patientId));
                    command.Parameters.Add(CreateParameter("@startDate", startDate));
                    command.Parameters.Add(CreateParameter("@endDate", endDate));
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ITest relaxedTest = ReadAsEntity(reader);
                            relaxedTests.Add(relaxedTest);
                        }
                    }
                }
                connection.Close();
            }

            return relaxedTests;
        }

        /// <summary>
        /// Inserts the entity only when no row with its current Id exists. If one does, nothing is
        /// written and the Id stays as it was.
        /// </summary>
        public void Add(ITest entity)
        {
            using (var connection = CreateConnection())
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // The select by primary key serves two ends: an empty result marks the entity
                    // as new, and its schema gives the DataTable the columns WriteAsEntity fills.
                    command.CommandText = $"SELECT {AllFields} FROM {TableName} WHERE {PrimaryKeyField} = @primaryKey";
                    command.Parameters.Add(CreateParameter("@primaryKey", entity.Id));
                    using (var dataAdapter = Factory.CreateDataAdapter())
                    {
                        var dataTable = new DataTable();
                        if (dataAdapter != null)
                        {
                            dataAdapter.SelectCommand = command;
                            dataAdapter.Fill(dataTable);
                            using (var commandBuilder = Factory.CreateCommandBuilder())
                            {
                                if (commandBuilder != null)
                                {
                                    commandBuilder.DataAdapter = dataAdapter;
                                    commandBuilder.ConflictOption = ConflictOption.CompareRowVersion;
                                    dataAdapter.InsertCommand = commandBuilder.GetInsertCommand();
                                }

                                if (dataTable.Rows.Count == 0)
                                {
                                    var dataRow = dataTable.NewRow();
                                    WriteAsEntity(dataRow, entity);
                                    dataTable.Rows.Add(dataRow);
                                    // Update sends the added row as an INSERT. The new key is then
                                    // read with GetLastAutoId on the same, still open connection
                                    // and stored back on the entity.
                                    dataAdapter.Update(dataTable);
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
        /// Overwrites the stored row whose key is entity.Id with the entity's values. The
        /// connection is not opened here; the data adapter opens and closes it itself around Fill
        /// and Update. If no row has that key, Rows[0] throws before anything is written.
        /// </summary>
        public void Modify(ITest entity)
        {
            using (var connection = CreateConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = $"SELECT {AllFields} FROM {TableName} WHERE {PrimaryKeyField} = @primaryKey";
                    command.Parameters.Add(CreateParameter("@primaryKey", entity.Id));
                    using (var dataAdapter = Factory.CreateDataAdapter())
                    {
                        var dataTable = new DataTable();
                        if ( dataAdapter != null)
                        {
                          dataAdapter.SelectCommand = command;
                          dataAdapter.Fill(dataTable);
                          using (var commandBuilder = Factory.CreateCommandBuilder())
                          {
                        if (commandBuilder != null)
                        {
                            commandBuilder.DataAdapter = dataAdapter;
                            commandBuilder.ConflictOption = ConflictOption.CompareRowVersion;
                            dataAdapter.UpdateCommand = commandBuilder.GetUpdateCommand();
                        }

                        var dataRow = dataTable.Rows[0];
                        // WriteAsEntity sets Archive to 0, so saving an archived test through
                        // Modify brings it back into GetAll and the other filtered queries.
                        WriteAsEntity(dataRow, entity);
                        dataAdapter.Update(dataTable);
                          }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts every row, archived ones included, so the result can exceed the number GetAll
        /// returns.
        /// </summary>
        public uint CountTests()
        {
            uint count = 0;
            using (var connection = CreateConnection())
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = $"SELECT Count(*) FROM {TableName}";
                    count = Convert.ToUInt32(command.ExecuteScalar());
                }
                connection.Close();
            }

            return count;
        }

        public void Delete(ITest entity)
        { }

        public void Dispose()
        {
        }

        #endregion

        /// <summary>
        /// Builds a SpirometryRelaxedTest from the reader's current row. ExaminationId, PatientId,
        /// DateTime, Stage, UserBest and Cough are converted without a null check, so each must
        /// hold a value. The twelve measurement columns may be NULL and are then left out of
        /// Measurements.
        /// </summary>
        protected ITest ReadAsEntity(DbDataReader dataReader)
        {
            var relaxedTest = new SpirometryRelaxedTest
            {
                ExaminationId = Convert.ToUInt32(dataReader["ExaminationId"]),
                PatientId = Convert.ToUInt32(dataReader["PatientId"]),
                DateTime = Convert.ToDateTime(dataReader["DateTime"]),
                Stage = Convert.ToUInt16(dataReader["Stage"])
            };
            // Each non-null column becomes a measurement keyed by its SpirometryParameter, so a
            // test read back has only the measurements that were stored.
            AddDataRowValue(relaxedTest, SpirometryParameter.Vc, dataReader["Vc"]);
            AddDataRowValue(relaxedTest, SpirometryParameter.Evc, dataReader["Evc"]);
            AddDataRowValue(relaxedTest, SpirometryParameter.Ivc, dataReader["Ivc"]);
            AddDataRowValue(relaxedTest, SpirometryParameter.Ic, dataReader["Ic"]);
            AddDataRowValue(relaxedTest, SpirometryParameter.Tv, dataReader["Tv"]);
            AddDataRowValue(relaxedTest, SpirometryParameter.Ti, dataReader["Ti"]);
            AddDataRowValue(relaxedTest, SpirometryParameter.Te, dataReader["Te"]);
            AddDataRowValue(relaxedTest, SpirometryParameter.Irv, dataReader["Irv"]);
            AddDataRowValue(relaxedTest, SpirometryParameter.Erv, dataReader["Erv"]);
            AddDataRowValue(relaxedTest, SpirometryParameter.Ti_TTot, dataReader["Ti_TTot"]);
            AddDataRowValue(relaxedTest, SpirometryParameter.Tv_Ti, dataReader["Tv_Ti"]);
            AddDataRowValue(relaxedTest, SpirometryParameter.Fr, dataReader["Fr"]);

            // The Cough column is read into the Cough property, not back into a PossibleCough
            // measurement, although WriteAsEntity derives that column from the measurement.
            relaxedTest.IsUserBest = Convert.ToBoolean(dataReader["UserBest"]);
            relaxedTest.Id = Convert.ToUInt32(dataReader[PrimaryKeyField]);
            relaxedTest.Cough = Convert.ToBoolean(dataReader["Cough"]);

            // A NULL LoopData leaves LiveData as the newly created object set it.
            if (dataReader["LoopData"].GetType() != typeof(DBNull))
            {
                relaxedTest.LiveData = BytesToLiveData((byte[])dataReader["LoopData"]);
            }

            return relaxedTest;
        }

        /// <summary>
        /// Copies an entity into a DataRow for Add or Modify. Absent measurements become NULL
        /// columns, except the Cough column, which becomes false. LoopData and UserBest are written
        /// only when the entity is a SpirometryTest. For other ITest types, a new row leaves those
        /// columns unset and an existing row keeps its stored values.
        /// </summary>
        protected void WriteAsEntity(DataRow dataRow, ITest entity)
        {
            dataRow["ExaminationId"] = entity.ExaminationId;
            dataRow["PatientId"] = entity.PatientId;
            dataRow["DateTime"] = Convert.ToDateTime(entity.DateTime);
            dataRow["Stage"] = entity.Stage;
            // Every write marks the row as not archived.
            dataRow["Archive"] = 0;
            SetDataRowValue(dataRow, entity, SpirometryParameter.Vc, "Vc");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Evc, "Evc");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Ivc, "Ivc");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Ic, "Ic");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Tv, "Tv");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Ti, "Ti");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Te, "Te");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Irv, "Irv");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Erv, "Erv");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Ti_TTot, "Ti_TTot");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Tv_Ti, "Tv_Ti");
            SetDataRowValue(dataRow, entity, SpirometryParameter.Fr, "Fr");
            SetDataRowValue(dataRow, entity, SpirometryParameter.PossibleCough, "Cough");

            var spirometryTest = entity as SpirometryTest;
            if (spirometryTest != null)
            {
                dataRow["LoopData"] = LiveDataToBytes(spirometryTest.LiveData);
                dataRow["UserBest"] = spirometryTest.IsUserBest;
            }
        }

        #region LIVE DATA
        /// <summary>
        /// Packs each point as Time, Flow and Volume, four bytes each in BitConverter's machine
        /// byte order, in list order. Example: three points give a 36-byte array, with the second
        /// point's Time at offset 12 and its Volume at offset 20. An empty list gives an empty
        /// array.
        /// </summary>
        public byte[] LiveDataToBytes(IList<LiveDataPoint> liveDataList)
        {
            var result = new byte[12 * liveDataList.Count];
            uint bytesCopied = 0;

            foreach (var livePoint in liveDataList)
            {
                BitConverter.GetBytes(livePoint.Time).CopyTo(result, bytesCopied);
                bytesCopied += 4;
                BitConverter.GetBytes(livePoint.Flow).CopyTo(result, bytesCopied);
                bytesCopied += 4;
                BitConverter.GetBytes(livePoint.Volume).CopyTo(result, bytesCopied);
                bytesCopied += 4;
            }
            return result;
        }

        /// <summary>
        /// Reverses LiveDataToBytes by reading three Int32 values from each 12-byte group. An empty
        /// array gives an empty list. If the length is not a multiple of 12, the last group is
        /// short and BitConverter.ToInt32 throws once fewer than four bytes remain.
        /// </summary>
        public IList<LiveDataPoint> BytesToLiveData(byte[] data)
        {
            var result = new List<LiveDataPoint>();

            for (var i = 0; i < data.Length;)
            {
                var livePoint = new LiveDataPoint();
                livePoint.Time = BitConverter.ToInt32(data, i);
                i += 4;
                livePoint.Flow = BitConverter.ToInt32(data, i);
                i += 4;
                livePoint.Volume = BitConverter.ToInt32(data, i);
                i += 4;
                result.Add(livePoint);

            }
            return result;
        }
        #endregion
    


        /// <summary>
        /// Writes one measurement into the named column, matching the parameter's numeric value
        /// against measurement Ids. When Ids are duplicated, the first match wins.
        /// </summary>
        private static void SetDataRowValue(DataRow dataRow, ITest entity, SpirometryParameter parameter, string columnName)
        {
            var measurement = entity.Measurements.FirstOrDefault(m => m.Id == (uint)parameter);
            if (measurement != null)
            {
                // PossibleCough is stored as a bit, and any value above zero becomes true.
                // Example: 0.5 gives true, while 0 or -1 gives false.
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
                    dataRow[columnName] = Convert.ToDecimal(measurement.Value);
                }
                 
            }
            else
            {
                // A missing cough measurement writes false rather than NULL, whereas any other
                // missing measurement writes NULL.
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
        /// Adds a measurement for one column value, converted to double. NULL columns add nothing.
        /// </summary>
        private static void AddDataRowValue(ITest entity, SpirometryParameter parameter, object dbValue)
        {
            if (dbValue == DBNull.Value)
            {
                return;
            }

            entity.Measurements.Add(new SpirometryMeasurement(parameter, Convert.ToDouble(dbValue)));
        }


    }
}
