/*
 * Stores relaxed spirometry tests as rows of one SQLite table, one row per test. Every call opens
 * its own connection. Reads turn each row into a SpirometryRelaxedTest through ReadAsEntity, where
 * each nullable numeric column becomes a measurement only when it holds a value. Writes go the
 * other way through WriteAsEntity into a DataRow, which a DataAdapter and a command builder turn
 * into an INSERT or UPDATE. Deletion only sets the Archive flag; the list queries filter on it,
 * but GetById and CountTests do not. The flow-volume loop is kept as a packed byte blob.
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
    /// <summary> Data is stored in separate SqLite3 database file, whose path is passed by constructor. </summary>
    public class SqLiteRelaxedTestRepository : SqLiteRepositoryBase, IRelaxedTestRepository
    {
        private const string TableName = "RelaxedTest";
        private const string AllFields = "*";
        private const string PrimaryKeyField = "RelaxedTestId";

        public SqLiteRelaxedTestRepository(string databaseFilePath) : base(databaseFilePath) { }

        #region IRepository<ITest> Members

        /// <summary>
        /// Returns null when no row has that key. Archived rows are still returned, since there is
        /// no Archive filter here.
        /// </summary>
        public ITest GetById(uint id)
        {
            ITest entity = null;
            using (var con = CreateConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // The key is bound as a parameter, and only the first matching row is read.
                    cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey", AllFields, TableName, PrimaryKeyField);
                    cmd.Parameters.Add(CreateParameter("@primaryKey", id));
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            entity = ReadAsEntity(reader);
                        }
                    }
                }
                con.Close();
            }
            return entity;
        }

        /// <summary>
        /// Returns an empty list, not null, when the table has no unarchived rows.
        /// </summary>
        public ICollection<ITest> GetAll()
        {
            IList<ITest> items = new List<ITest>();
            using (var con = CreateConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE (Archive = 0)", AllFields, TableName);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var item = ReadAsEntity(reader);
                            items.Add(item);
                        }
                    }
                }
                con.Close();
            }
            return items;
        }

        /// <summary>
        /// Lists the unarchived tests of one examination; no matching rows gives an empty list.
        /// </summary>
        public IEnumerable<ITest> GetByExamId(uint examId)
        {
            IList<ITest> items = new List<ITest>();
            using (var con = CreateConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE (Archive = 0) AND (ExaminationId = @examId)", AllFields, TableName);
                    cmd.Parameters.Add(CreateParameter("@examId", examId));
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var item = ReadAsEntity(reader);
                            items.Add(item);
                        }
                    }
                }
                con.Close();
            }
            return items;
        }
        
        /// <summary>
        /// BETWEEN is inclusive at both ends, so a test stamped exactly at startDate or endDate is
        /// included.
        /// </summary>
        public IEnumerable<ITest> GetByPatientForDates(uint patientId, DateTime startDate, DateTime endDate)
        {
            IList<ITest> items = new List<ITest>();
            using (var con = CreateConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE (Archive = 0) AND (PatientID = @patientId) AND (DateTime BETWEEN @startDate AND @endDate)", AllFields, TableName);
                    cmd.Parameters.Add(CreateParameter("@patientID", patientId));
                    cmd.Parameters.Add(CreateParameter("@startDate", startDate));
                    cmd.Parameters.Add(CreateParameter("@endDate", endDate));
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var item = ReadAsEntity(reader);
                            items.Add(item);
                        }
                    }
                }
                con.Close();
            }
            return items;
        }

        /// <summary>
        /// Inserts only when no row already has entity.Id. A new entity whose Id matches nothing
        /// makes the select return an empty table that still carries the column schema. After the
        /// insert the entity's Id is replaced by the new row id. If a row with that Id already
        /// exists, nothing is written and the Id is left unchanged.
        /// </summary>
        public void Add(ITest entity)
        {
            using (var con = CreateConnection())
            {
                con.Open();
                using (DbCommand cmd = con.CreateCommand())
                {
                    // assign a select command, from which the table schema is picked for the insert command
                    cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey", AllFields, TableName, PrimaryKeyField);
                    cmd.Parameters.Add(CreateParameter("@primaryKey", entity.Id));

                    // retrieve a DataTable with the table schema and configure the DataAdapter
                    using (DbDataAdapter da = Factory.CreateDataAdapter())
                    {
                        var dt = new DataTable();
                        if (da != null)
                        {
                            da.SelectCommand = cmd;
                            // Fill on the empty result still loads the table's columns, which
                            // NewRow and the command builder need in order to build the row and
                            // the INSERT.
                            da.Fill(dt);

                            using (var cb = Factory.CreateCommandBuilder())
                            {
                                if (cb != null)
                                {
                                    cb.DataAdapter = da;
                                    cb.ConflictOption = ConflictOption.CompareRowVersion;
                                    da.InsertCommand = cb.GetInsertCommand();
                                }

                                if (dt.Rows.Count == 0)
                                {
                                    DataRow dr = dt.NewRow();
                                    WriteAsEntity(dr, entity);
                                    dt.Rows.Add(dr);

                                    // add entity(-ies)
                                    da.Update(dt);
                                    // last_insert_rowid is tracked per connection, so it must be
                                    // read on this same connection, after Update and before the
                                    // connection is closed.
                                    entity.Id = (uint)GetLastAutoId(con);
                                }
                            }
                        }
                    }
                }

                con.Close();
            }
        }

        /// <summary>
        /// Overwrites every column of the row whose key is entity.Id with the entity's values. The
        /// connection is never opened here; DataAdapter Fill and Update open and close a closed
        /// connection themselves. If no row has that key, dt.Rows[0] throws. WriteAsEntity sets
        /// Archive to 0, so modifying an archived test brings it back into the list queries.
        /// </summary>
        public void Modify(ITest entity)
        {
            using (var con = CreateConnection())
            {
                using (DbCommand cmd = con.CreateCommand())
                {
                    // assign select command
                    cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey", AllFields, TableName, PrimaryKeyField);
                    cmd.Parameters.Add(CreateParameter("@primaryKey", entity.Id));

                    // retrieve a DataTable with one DataRow
                    using (DbDataAdapter da = Factory.CreateDataAdapter())
                    {
                        var dt = new DataTable();
                        if (da != null)
                        {
                            da.SelectCommand = cmd;
                            da.Fill(dt);

                            using (var cb = Factory.CreateCommandBuilder())
                            {
                                if (cb != null)
                                {
                                    cb.DataAdapter = da;
                                    cb.ConflictOption = ConflictOption.CompareRowVersion;
                                    da.UpdateCommand = cb.GetUpdateCommand();
                                }

                                var dataRow = dt.Rows[0];
                                WriteAsEntity(dataRow, entity);

                                // modify
                                da.Update(dt);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts all rows, archived ones included. SQLite returns Count(*) as a 64-bit integer,
        /// hence the cast through long before uint.
        /// </summary>
        public uint CountTests()
        {
            uint ret = 0;
            using (var con = CreateConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT Count(*) FROM {0}", TableName);
                    ret = (uint)((long)cmd.ExecuteScalar());
                }
                con.Close();
            }

            return ret;
        }

        /// <summary>
        /// Soft delete: the row stays and Archive becomes 1, which hides it from GetAll,
        /// GetByExamId and GetByPatientForDates but not from GetById. An Id that matches no row
        /// changes nothing.
        /// </summary>
        public void Delete(ITest entity)
        {
            using (var con = CreateConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = string.Format("UPDATE {0} SET Archive=1 WHERE {1} = @primaryKey", TableName, PrimaryKeyField);
                    cmd.Parameters.Add(CreateParameter("@primaryKey", entity.Id));
                    cmd.ExecuteNonQuery();
                }
                con.Close();
            }
        }

        public void Dispose()
        {
        }

        #endregion
        
        #region protected interface
        /// <summary>
        /// Builds a test from the reader's current row. The twelve core volume and timing columns
        /// become measurements, and a NULL column adds no measurement at all rather than a zero.
        /// The nullable flag, blob and text columns are assigned only when not NULL, so otherwise
        /// the test keeps its defaults.
        /// </summary>
        protected ITest ReadAsEntity(DbDataReader dataReader)
        {
            var test = new SpirometryRelaxedTest
            {
                ExaminationId = Convert.ToUInt32(dataReader["ExaminationId"]),
                PatientId = Convert.ToUInt32(dataReader["PatientId"]),
                DateTime = Convert.ToDateTime(dataReader["DateTime"]),
                Stage = Convert.ToUInt16(dataReader["Stage"]),
            };

            AddDataRowValue(test, SpirometryParameter.Vc, dataReader["Vc"]);
            AddDataRowValue(test, SpirometryParameter.Evc, dataReader["Evc"]);
            AddDataRowValue(test, SpirometryParameter.Ivc, dataReader["Ivc"]);
            AddDataRowValue(test, SpirometryParameter.Ic, dataReader["Ic"]);
            AddDataRowValue(test, SpirometryParameter.Tv, dataReader["Tv"]);
            AddDataRowValue(test, SpirometryParameter.Ti, dataReader["Ti"]);
            AddDataRowValue(test, SpirometryParameter.Te, dataReader["Te"]);
            AddDataRowValue(test, SpirometryParameter.Irv, dataReader["Irv"]);
            AddDataRowValue(test, SpirometryParameter.Erv, dataReader["Erv"]);
            AddDataRowValue(test, SpirometryParameter.Ti_TTot, dataReader["Ti_TTot"]);
            AddDataRowValue(test, SpirometryParameter.Tv_Ti, dataReader["Tv_Ti"]);
            AddDataRowValue(test, SpirometryParameter.Fr, dataReader["Fr"]);
            
            // Convert.ToBoolean throws on DBNull, so UserBest and Cough must hold values, unlike
            // the flags below, which are checked for NULL first.
            test.IsUserBest = Convert.ToBoolean(dataReader["UserBest"]);
            test.Id = Convert.ToUInt32(dataReader[PrimaryKeyField]);
            test.Cough = Convert.ToBoolean(dataReader["Cough"]);

            var forceGoodQuality = dataReader["ForceGoodQuality"];
            if (forceGoodQuality.GetType() != typeof(DBNull))
            {
                test.ForceGoodQuality = (bool)forceGoodQuality;
            }
            var excluded = dataReader["Excluded"];
            if (excluded.GetType() != typeof(DBNull))
            {
                test.Excluded = (bool)excluded;
            }

            // LoopData holds the blob written by LiveDataToBytes; when it is NULL, LiveData keeps
            // its default.
            if (dataReader["LoopData"].GetType() != typeof(DBNull))
            {
                test.LiveData = BytesToLiveData((byte[])dataReader["LoopData"]);
            }

            if (dataReader.GetOrdinal("UnitSN") > 0 && dataReader.FieldCount >= 25)
            {   // Database includes new columns, even if data is null
                AddDataRowValue(test, SpirometryParameter.TidalUnstable, dataReader["TidalUnstable"]);  // if DBNull value, no measurement is added.
                AddDataRowValue(test, SpirometryParameter.PlateauDetected, dataReader["PlateauDetected"]);  // if DBNull value, no measurement is added.

                if (dataReader["UnitSN"].GetType() != typeof(DBNull))
                {
                    test.UnitSN = Convert.ToString(dataReader["UnitSN"]);
                }

                if (dataReader["FirmwareVersion"].GetType() != typeof(DBNull))
                {
                    test.FirmwareVersion = Convert.ToString(dataReader["FirmwareVersion"]);
                }                
            }

            // DongleMAC is checked on its own, independently of the field-count test above.
            if (dataReader.GetOrdinal("DongleMAC") > 0 && // Check that column exists
                dataReader["DongleMAC"].GetType() != typeof(DBNull))  // Check that column is valid
            {
                test.DongleMAC = Convert.ToString(dataReader["DongleMAC"]);
            }

            return test;
        }

        /// <summary>
        /// Copies an entity into a DataRow for Add or Modify, always writing Archive as 0. The
        /// PossibleCough measurement is stored in the boolean Cough column, which ReadAsEntity
        /// reads back into the Cough property rather than into a measurement. LoopData and UserBest
        /// are written only when the entity is a SpirometryTest; otherwise those columns keep
        /// whatever the row already held.
        /// </summary>
        protected void WriteAsEntity(DataRow dataRow, ITest entity)
        {
            dataRow["ExaminationId"] = entity.ExaminationId;
            dataRow["PatientId"] = entity.PatientId;
            dataRow["DateTime"] = Convert.ToDateTime(entity.DateTime);
            dataRow["Stage"] = entity.Stage;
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

            var test = entity as SpirometryTest;
            if (test != null)
            {
                dataRow["LoopData"] = LiveDataToBytes(test.LiveData);
                dataRow["UserBest"] = test.IsUserBest;
            }
            SetDataRowValue(dataRow, entity, SpirometryParameter.TidalUnstable, "TidalUnstable");
            SetDataRowValue(dataRow, entity, SpirometryParameter.PlateauDetected, "PlateauDetected");
            dataRow["UnitSN"] = entity.UnitSN;
            dataRow["FirmwareVersion"] = entity.FirmwareVersion;
            dataRow["ForceGoodQuality"] = entity.ForceGoodQuality;
            dataRow["Excluded"] = entity.Excluded;
            dataRow["DongleMAC"] = entity.DongleMAC;
        }

        /// <summary>
        /// Packs the loop into 12 bytes per point: Time, Flow and Volume in that order, each taking
        /// 4 bytes in the machine's byte order. For two points the array is 24 bytes, with the
        /// second point's Time at offset 12, Flow at 16 and Volume at 20. An empty list gives an
        /// empty array.
        /// </summary>
        public byte[] LiveDataToBytes(IList<LiveDataPoint> liveDataList)
        {
            var rawData = new byte[12 * liveDataList.Count];
            uint ix = 0;
            foreach (var loopDataMeasurement in liveDataList)
            {
                BitConverter.GetBytes(loopDataMeasurement.Time).CopyTo(rawData, ix);
                ix += 4;
                BitConverter.GetBytes(loopDataMeasurement.Flow).CopyTo(rawData, ix);
                ix += 4;
                BitConverter.GetBytes(loopDataMeasurement.Volume).CopyTo(rawData, ix);
                ix += 4;
            }
            return rawData;
        }

        /// <summary>
        /// Reverses LiveDataToBytes by reading three Int32 values per 12-byte step. An empty array
        /// gives an empty list. A length that is not a multiple of 12 makes BitConverter.ToInt32
        /// throw on the incomplete tail.
        /// </summary>
        public IList<LiveDataPoint> BytesToLiveData(byte[] data)
        {
            var liveDataList = new List<LiveDataPoint>();
            for (var i = 0; i < data.Length; )
            {
                var liveDatapoint = new LiveDataPoint();
                liveDatapoint.Time = BitConverter.ToInt32(data, i);
                i += 4;
                liveDatapoint.Flow = BitConverter.ToInt32(data, i);
                i += 4;
                liveDatapoint.Volume = BitConverter.ToInt32(data, i);
                i += 4;
                liveDataList.Add(liveDatapoint);
            }
            return liveDataList;
        }
        
        /// <summary>
        /// Uses the first measurement whose Id equals the parameter's numeric value. A missing
        /// measurement becomes DBNull, except PossibleCough, which becomes false so the Cough
        /// column always holds a boolean. A present cough value is stored as true when it is
        /// greater than 0, so 1.0 gives true and 0 gives false.
        /// </summary>
        static void SetDataRowValue(DataRow dataRow, ITest entity,
            SpirometryParameter parameter, string columnName)
        {
            var measurement = entity.Measurements.FirstOrDefault(m => m.Id == (uint)parameter);
            if (measurement != null)
            {
                if (parameter == SpirometryParameter.PossibleCough)
                {
                    dataRow[columnName] = Convert.ToDecimal(measurement.Value) > 0;
                }
                else
                {
                    dataRow[columnName] = Convert.ToDecimal(measurement.Value);
                }
            }
            else
            {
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
        /// Converts through double, so any numeric column type becomes a measurement value. NULL
        /// adds nothing, which keeps an absent value distinct from a stored zero.
        /// </summary>
        static void AddDataRowValue(ITest entity, SpirometryParameter parameter, object dbValue)
        {
            if (dbValue == DBNull.Value)
                return;

            entity.Measurements.Add(new SpirometryMeasurement(parameter, Convert.ToDouble(dbValue)));
        }
        
        #endregion
    }
}
