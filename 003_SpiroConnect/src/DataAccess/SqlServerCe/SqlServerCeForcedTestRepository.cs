/*
 * Stores and loads forced spirometry tests in a SQL Server Compact table through ADO.NET, using
 * the connection and provider factory supplied by the base repository. The read methods run a
 * parameterised SELECT and map each returned row with ReadAsEntity. ReadAsEntity fills the test's
 * fields, turns each non-null numeric column into a measurement and decodes the loop-data blob.
 * Add and Modify instead fill a DataTable through a data adapter, let a command builder generate
 * the INSERT or UPDATE, and copy the entity into the row with WriteAsEntity. Every method that
 * touches the database creates and disposes its own connection, so calls share no state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using SpiroConnect.Common.DataAccess;
using System.Data.Common;
using LorveTor.Business;
using System.Linq;
using LorveTor.Business.Spirometry;

namespace SpiroConnect.DataAccess.SqlServerCe
{
	/// <summary>
	/// Repository for forced spirometry tests.
	/// </summary>
	public class SqlServerCeForcedTestRepository : SqlServerCeRepositoryBase, IForcedTestRepository
	{
		/// <summary>
		/// The table and column names are formatted straight into the SQL text, while every
		/// caller-supplied value travels as a parameter.
		/// </summary>
		private const string TableName = "ForcedTest";
		/// <summary>
		/// Selecting every column matters because ReadAsEntity and WriteAsEntity address the
		/// columns by name and expect all of them to be present.
		/// </summary>
		private const string AllFields = "*";
		private const string PrimaryKeyField = "ForcedTestId";

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="databaseFilePath">The path to database file for the measurments.</param>
		public SqlServerCeForcedTestRepository(string databaseFilePath)
			: base(databaseFilePath) { }

		/// <summary>	
		/// Returns a single test.
		/// </summary>
		/// <param name="id">The primary key for the database row.</param>
		public ITest GetById(uint id)
		{
			// Stays null when no row has this key, so callers must handle a null result.
			ITest newEntity = null;
			using (DbConnection connection = this.CreateConnection())
			{
				connection.Open();
				using (DbCommand cmd = connection.CreateCommand())
				{
					cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey", SqlServerCeForcedTestRepository.AllFields, SqlServerCeForcedTestRepository.TableName, SqlServerCeForcedTestRepository.PrimaryKeyField);
					cmd.Parameters.Add(this.CreateParameter("@primaryKey", id));
					using (DbDataReader dataReader = cmd.ExecuteReader())
					{
						// Only the first row is read; the primary key should match at most one.
						if (dataReader.Read())
						{
							newEntity = this.ReadAsEntity(dataReader);
						}
					}
				}
				connection.Close();
			}

			return newEntity;
		}

		/// <summary>
		/// Returns all tests that are not archived.
		/// </summary>
		public ICollection<ITest> GetAll()
		{
			IList<ITest> testList = new List<ITest>();
			using (DbConnection connection = this.CreateConnection())
			{
				connection.Open();
				using (DbCommand cmd = connection.CreateCommand())
				{
					// Rows with Archive set to a non-zero value are left out here, unlike
					// CountTests, which counts every row.
					cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE (Archive = 0)", SqlServerCeForcedTestRepository.AllFields, SqlServerCeForcedTestRepository.TableName);
					using (DbDataReader dataReader = cmd.ExecuteReader())
					{
						while (dataReader.Read())
						{
							ITest newEntity = this.ReadAsEntity(dataReader);
							testList.Add(newEntity);
						}
					}
				}
				connection.Close();
			}

			return testList;
		}

		/// <summary>
		/// Returns all Tests for a given exam id (which equals the Id in the exam datatable).
		/// </summary>
		public IEnumerable<ITest> GetByExamId(uint examId)
		{
			IList<ITest> testList = new List<ITest>();
			using (DbConnection connection = this.CreateConnection())
			{
				connection.Open();
				using (DbCommand cmd = connection.CreateCommand())
				{
					cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE (Archive = 0) AND (ExaminationId = @examId)", SqlServerCeForcedTestRepository.AllFields, SqlServerCeForcedTestRepository.TableName);
					cmd.Parameters.Add(this.CreateParameter("@examId", examId));
					using (DbDataReader dataReader = cmd.ExecuteReader())
					{
						while (dataReader.Read())
						{
							ITest newEntity = ReadAsEntity(dataReader);
							testList.Add(newEntity);
						}
					}
				}
				connection.Close();
			}

			return testList;
		}


		/// <summary>
		/// Returns the serial number of the last test; always "0" here.
		/// </summary>
		public string GetLatestSN()
		{
			return "0";
		}

		/// <summary>
		/// Returns all Tests for a given patient id and date range.
		/// </summary>
		public IEnumerable<ITest> GetByPatientForDates(uint patientId, DateTime startDate, DateTime endDate)
		{
			IList<ITest> testList = new List<ITest>();
			using (DbConnection connection = this.CreateConnection())
			{
				connection.Open();
				using (DbCommand cmd = connection.CreateCommand())
				{
					// BETWEEN includes both ends, so a test stamped exactly at startDate or at
					// endDate is returned.
					cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE (Archive = 0) AND (PatientID = @patientId) AND (DateTime BETWEEN @startDate AND @endDate)", SqlServerCeForcedTestRepository.AllFields, SqlServerCeForcedTestRepository.TableName);
					cmd.Parameters.Add(this.CreateParameter("@patientID", patientId));
					cmd.Parameters.Add(this.CreateParameter("@startDate", startDate));
					cmd.Parameters.Add(this.CreateParameter("@endDate", endDate));
					using (DbDataReader dataReader = cmd.ExecuteReader())
					{
						while (dataReader.Read())
						{
							ITest newEntity = this.ReadAsEntity(dataReader);
							testList.Add(newEntity);
						}
					}
				}
				connection.Close();
			}

			return testList;
		}

		/// <summary>
		/// Adds the specified entity object.
		/// </summary>
		public void Add(ITest entity)
		{
			using (DbConnection connection = this.CreateConnection())
			{
				connection.Open();
				using (DbCommand cmd = connection.CreateCommand())
				{
					// The SELECT by primary key serves two purposes: Fill gets the table schema
					// that NewRow needs, and the row count shows whether this key already exists.
					cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey", SqlServerCeForcedTestRepository.AllFields, SqlServerCeForcedTestRepository.TableName, SqlServerCeForcedTestRepository.PrimaryKeyField);
					cmd.Parameters.Add(this.CreateParameter("@primaryKey", entity.Id));
					using (DataTable dataTable = new DataTable())
					{
						using (DbDataAdapter da = Factory.CreateDataAdapter())
						{
							// If the factory returns no adapter, the method does nothing and
							// reports no error.
							if (da != null)
							{
								da.SelectCommand = cmd;
								da.Fill(dataTable);
								using (DbCommandBuilder cb = Factory.CreateCommandBuilder())
								{
									if (cb != null)
									{
										cb.DataAdapter = da;
										// Only the insert command is built here, so the conflict
										// option does not change what gets written.
										cb.ConflictOption = ConflictOption.CompareRowVersion;
										da.InsertCommand = cb.GetInsertCommand();
									}

									// An existing row with the same Id leaves the database and the
									// entity unchanged, with no error reported.
									if (dataTable.Rows.Count == 0)
									{
										DataRow newDataRow = dataTable.NewRow();
										this.WriteAsEntity(newDataRow, entity);
										dataTable.Rows.Add(newDataRow);
										da.Update(dataTable);
										// The key is read after Update has inserted the row, while
										// that connection is still open, and is then written back
										// onto the caller's entity.
										entity.Id = (uint)this.GetLastAutoId(connection);
									}
								}
							}
						}
					}
				}
				connection.Close();
			}
		}

		/// <summary>
		/// Updates the specified entity object.
		/// </summary>
		public void Modify(ITest entity)
		{
			// The connection is never opened explicitly here; the data adapter's Fill and Update
			// open a closed connection and close it again afterwards.
			using (DbConnection connection = this.CreateConnection())
			{
				using (DbCommand cmd = connection.CreateCommand())
				{
					cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2} = @primaryKey", SqlServerCeForcedTestRepository.AllFields, SqlServerCeForcedTestRepository.TableName, SqlServerCeForcedTestRepository.PrimaryKeyField);
					cmd.Parameters.Add(this.CreateParameter("@primaryKey", entity.Id));
					using (DataTable dataTable = new DataTable())
					{
						using (DbDataAdapter da = Factory.CreateDataAdapter())
						{
							if (da != null)
							{
								da.SelectCommand = cmd;
								da.Fill(dataTable);
								using (DbCommandBuilder cb = Factory.CreateCommandBuilder())
								{
									if (cb != null)
									{
										cb.DataAdapter = da;
										// With CompareRowVersion, the generated UPDATE only
										// matches the row if it is unchanged since Fill. If it has
										// changed, no row is affected and Update throws a
										// concurrency exception.
										cb.ConflictOption = ConflictOption.CompareRowVersion;
										da.UpdateCommand = cb.GetUpdateCommand();
									}

									// If no row matches entity.Id, the table is empty and this
									// indexer throws.
									DataRow dataRow = dataTable.Rows[0];
									// WriteAsEntity also writes Archive = 0, so modifying an
									// archived test moves it back into the results of GetAll and
									// the other filtered reads.
									WriteAsEntity(dataRow, entity);
									da.Update(dataTable);
								}
							}
						}
					}
				}
			}
		}


		/// <summary>
		/// Counts the number of tests in the database.
		/// </summary>
		public uint CountTests()
		{
			uint count = 0;

			using (DbConnection connection = this.CreateConnection())
			{
				connection.Open();
				using (DbCommand cmd = connection.CreateCommand())
				{
					// There is no Archive filter, so archived tests are included in the count.
					cmd.CommandText = string.Format("SELECT Count(*) FROM {0}", SqlServerCeForcedTestRepository.TableName);
					// ExecuteScalar returns the COUNT as a boxed number, which is converted to
					// uint.
					count = Convert.ToUInt32(cmd.ExecuteScalar());
				}
				connection.Close();
			}
			return count;
		}

		public void Delete(ITest entity)
		{
		}

		/// <summary>
		/// Dispose method
		/// </summary>
		public void Dispose()
		{
		}

		/// <summary>	
		/// Transform a dataReader item into an object instance.
		/// </summary>
		/// <param name="dataReader">Database item.</param>
		protected ITest ReadAsEntity(DbDataReader dataReader)
		{
			// The object is built as a forced test but typed as SpirometryTest, so the shared
			// fields and LiveData can be set on it.
			SpirometryTest spirometryTest = new SpirometryForcedTest();
			spirometryTest.ExaminationId = Convert.ToUInt32(dataReader["ExaminationId"]);
			spirometryTest.PatientId = Convert.ToUInt32(dataReader["PatientId"]);
			spirometryTest.DateTime = Convert.ToDateTime(dataReader["DateTime"]);
			spirometryTest.Stage = Convert.ToUInt16(dataReader["Stage"]);

			//fev1
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fev1, dataReader["Fev1"]);
			//fvc
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fvc, dataReader["Fvc"]);
			//fev0.75
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fev075, dataReader["Fev075"]);
			//fev3
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fev3, dataReader["Fev3"]);
			//fev6
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fev6, dataReader["Fev6"]);
			//pef
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Pef, dataReader["Pef"]);
			//Fef25
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fef25, dataReader["Fef25"]);
			//Fef50
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fef50, dataReader["Fef50"]);
			//Fef75
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fef75, dataReader["Fef75"]);
			//Fef2575
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fef2575, dataReader["Fef2575"]);
			//Fiv1
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fiv1, dataReader["Fiv1"]);
			//Fivc
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fivc, dataReader["Fivc"]);
			//Pif
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Pif, dataReader["Pif"]);
			//Fif25
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fif25, dataReader["Fif25"]);
			//Fif50
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fif50, dataReader["Fif50"]);
			//Fif75
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fif75, dataReader["Fif75"]);
			//Met2575
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Met2575, dataReader["Met2575"]);
			//Fet
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fet, dataReader["Fet"]);

			//Ev
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Ev, dataReader["Ev"]);
			//PeakTime
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.PeakTime, dataReader["PeakTime"]);
			//Last500v
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Last500v, dataReader["Last500v"]);

			//Fev075Fvc
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fev075Fvc, dataReader["Fev075Fvc"]);
			//Fev1Fvc
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fev1Fvc, dataReader["Fev1Fvc"]);
			//Fev3Fvc
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fev3Fvc, dataReader["Fev3Fvc"]);
			//Fev075Fev6
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fev075Fev6, dataReader["Fev075Fev6"]);
			//Fev1Fev6
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fev1Fev6, dataReader["Fev1Fev6"]);
			//Fef50Fvc
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fef50Fvc, dataReader["Fef50Fvc"]);
			//Fef2575Fvc
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fef2575Fvc, dataReader["Fef2575Fvc"]);

			//Fir
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Fir, dataReader["Fir"]);
			//R50
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.R50, dataReader["R50"]);
			//MVV maximum voluntary ventilation
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.Mvv, dataReader["Mvv"]);
			//Cough
			SqlServerCeForcedTestRepository.AddDataRowValue(spirometryTest, SpirometryParameter.PossibleCough, dataReader["Cough"]);

			// This reads Id, UserBest and Cough as plain fields, alongside the measurements added
			// above.
			spirometryTest.IsUserBest = Convert.ToBoolean(dataReader["UserBest"]);
			spirometryTest.Id = Convert.ToUInt32(dataReader[SqlServerCeForcedTestRepository.PrimaryKeyField]);

			// The Cough column is read twice, once as the PossibleCough measurement above and once
			// as this flag. AddDataRowValue converts the stored boolean true to the measurement
			// value 1.0 and false to 0.0.
			spirometryTest.Cough = Convert.ToBoolean(dataReader["Cough"]);

			// When LoopData is NULL, LiveData keeps whatever value the new object was given on
			// construction.
			if (dataReader["LoopData"].GetType() != typeof(DBNull))
			{
				spirometryTest.LiveData = this.BytesToLiveData((byte[])dataReader["LoopData"]);
			}

			return spirometryTest;
		}

		/// <summary>		
		/// Transform an object instance into a dataRow item.
		/// </summary>
		/// <param name="dataRow">The database item to set values for.</param>
		/// <param name="entity">The real object to retrieve values from.</param>
		protected void WriteAsEntity(DataRow dataRow, ITest entity)
		{
			// The column set written here mirrors the set ReadAsEntity reads, so a test can be
			// written and then read back.
			dataRow["ExaminationId"] = entity.ExaminationId;
			dataRow["PatientId"] = entity.PatientId;
			dataRow["DateTime"] = Convert.ToDateTime(entity.DateTime);
			dataRow["Stage"] = entity.Stage;
			// Every write marks the row as not archived, for new rows and modified rows alike.
			dataRow["Archive"] = 0;

			//fev075
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fev075, "Fev075");
			//fev1
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fev1, "Fev1");
			//fev3
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fev3, "Fev3");
			//fev6
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fev6, "Fev6");
			//fvc
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fvc, "Fvc");
			//pef
			SetDataRowValue(dataRow, entity, SpirometryParameter.Pef, "Pef");
			//Fef25
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fef25, "Fef25");
			//Fef50
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fef50, "Fef50");
			//Fef75
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fef75, "Fef75");
			//Fef2575
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fef2575, "Fef2575");
			//Fiv1
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fiv1, "Fiv1");
			//Fivc
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fivc, "Fivc");
			//Pif
			SetDataRowValue(dataRow, entity, SpirometryParameter.Pif, "Pif");
			//Fif25
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fif25, "Fif25");
			//Fif50
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fif50, "Fif50");
			//Fif75
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fif75, "Fif75");
			//Met2575
			SetDataRowValue(dataRow, entity, SpirometryParameter.Met2575, "Met2575");
			//Fet
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fet, "Fet");

			//Ev
			SetDataRowValue(dataRow, entity, SpirometryParameter.Ev, "Ev");
			//PeakTime
			SetDataRowValue(dataRow, entity, SpirometryParameter.PeakTime, "PeakTime");
			//Last500v
			SetDataRowValue(dataRow, entity, SpirometryParameter.Last500v, "Last500v");

			//Fev075Fvc
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fev075Fvc, "Fev075Fvc");
			//Fev1Fvc
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fev1Fvc, "Fev1Fvc");
			//Fev3Fvc
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fev3Fvc, "Fev3Fvc");
			//Fev075Fev6
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fev075Fev6, "Fev075Fev6");
			//Fev1Fev6
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fev1Fev6, "Fev1Fev6");
			//Fef50Fvc
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fef50Fvc, "Fef50Fvc");
			//Fef2575Fvc
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fef2575Fvc, "Fef2575Fvc");

			//Fir
			SetDataRowValue(dataRow, entity, SpirometryParameter.Fir, "Fir");
			//R50
			SetDataRowValue(dataRow, entity, SpirometryParameter.R50, "R50");
			//MVV maximum voluntary ventilation
			SetDataRowValue(dataRow, entity, SpirometryParameter.Mvv, "Mvv");
			//Cough
			SetDataRowValue(dataRow, entity, SpirometryParameter.PossibleCough, "Cough");

			// LoopData and UserBest are only written for SpirometryTest instances. For any other
			// ITest, a new row keeps the column defaults and a modified row keeps its stored
			// values.
			SpirometryTest spirometryTest = entity as SpirometryTest;
			if (spirometryTest != null)
			{
				// LiveData must not be null here, because LiveDataToBytes reads its Count straight
				// away.
				dataRow["LoopData"] = LiveDataToBytes(spirometryTest.LiveData);
				dataRow["UserBest"] = spirometryTest.IsUserBest;
			}
		}

		/// <summary>
		/// Takes a list of live data values and converts it into an array of
		/// bytes for database insertion.
		/// </summary>
		/// <param name="liveDataList">The list of live data values to convert.</param>
		public byte[] LiveDataToBytes(IList<LiveDataPoint> liveDataList)
		{
			// Each point takes 12 bytes: 4 for Time, 4 for Flow and 4 for Volume, with the bytes
			// in BitConverter's machine byte order. For example, two points give 24 bytes, with
			// the second point's Time at offset 12, Flow at 16 and Volume at 20.
			byte[] bytes = new byte[12 * liveDataList.Count];

			uint counter = 0;

			// An empty list gives an empty array, which BytesToLiveData turns back into an empty
			// list.
			foreach (LiveDataPoint liveData in liveDataList)
			{
				BitConverter.GetBytes(liveData.Time).CopyTo(bytes, counter);
				counter += 4;
				BitConverter.GetBytes(liveData.Flow).CopyTo(bytes, counter);
				counter += 4;
				BitConverter.GetBytes(liveData.Volume).CopyTo(bytes, counter);
				counter += 4;
			}

			return bytes;
		}

		/// <summary>
		/// Takes a series of bytes and converts it into a list of live data points.
		/// </summary>
		/// <param name="data">The database field containing the live data.</param>
		/// <returns>A list of live data points.</returns>
		public IList<LiveDataPoint> BytesToLiveData(byte[] data)
		{
			List<LiveDataPoint> liveDataList = new List<LiveDataPoint>();
			int counter = 0;

			// Reads the blob in 12-byte strides, mirroring LiveDataToBytes. If the length is not a
			// multiple of 12, the trailing bytes are too few for ToInt32, which then throws.
			while (counter < data.Length)
			{
				LiveDataPoint liveData = new LiveDataPoint();
				// Time, Flow and Volume are each read as Int32, so the values round-trip only if
				// LiveDataToBytes wrote them as 4-byte integers.
				liveData.Time = BitConverter.ToInt32(data, counter);
				counter += 4;
				liveData.Flow = BitConverter.ToInt32(data, counter);
				counter += 4;
				liveData.Volume = BitConverter.ToInt32(data, counter);
				counter += 4;
				liveDataList.Add(liveData);
			}

			return liveDataList;
		}

		/// <summary>
		/// Copies one measurement into one column. The measurement is found by comparing its Id
		/// with the enum value cast to uint, and only the first match is used.
		/// </summary>
		private static void SetDataRowValue(DataRow dataRow, ITest entity, SpirometryParameter parameter, string columnName)
		{
			IMeasurement measurement = entity.Measurements.FirstOrDefault(m => m.Id == (uint)parameter);

			if (measurement != null)
			{
				// Cough is stored as a boolean: a value above zero is saved as true, so 0.5 gives
				// true while 0 or -1 gives false.
				if (parameter == SpirometryParameter.PossibleCough)
				{
					if (Convert.ToDecimal(measurement.Value) > decimal.Zero)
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
				// When the measurement is missing, the cough column becomes false rather than
				// NULL, but every numeric column becomes NULL. On the way back, ReadAsEntity
				// therefore always produces a PossibleCough measurement, of 0.0 in this case.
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
		/// Adds a measurement for a column only when the column holds a value. A NULL column adds
		/// nothing, so a missing measurement stays missing after a write and a read.
		/// </summary>
		private static void AddDataRowValue(ITest entity, SpirometryParameter parameter, object dbValue)
		{
			if (dbValue == DBNull.Value)
			{
				return;
			}

			// Every stored value becomes a double, so a boolean column arrives as 1.0 for true or
			// 0.0 for false.
			entity.Measurements.Add(new SpirometryMeasurement(parameter, Convert.ToDouble(dbValue)));
		}
	}
}
