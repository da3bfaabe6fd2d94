/*
 * Stores and loads patient records in a SQL Server Compact database file, converting between
 * database rows and Patient objects. Every public operation creates its own connection through the
 * base class, runs one command or one adapter pass, and releases it, so no connection state is
 * kept between calls. Reads turn rows into patients through ReadAsEntity, and Add and Modify fill
 * rows through WriteAsEntity. Delete only sets the Archive flag, and every read method filters on
 * Archive = 0, so archived patients drop out of results while their rows stay in the table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using LorveTor.Business;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.Settings;

namespace SpiroConnect.DataAccess.SqlServerCe
{
	public class SqlServerCePatientRepository : SqlServerCeRepositoryBase, IPatientRepository
	{
		private const string TableName = "Patient";

		private const string AllFields = "*";

		private const string PrimaryKeyField = "Id";

		private const string PatientNumberField = "PatientNumber";

		public SqlServerCePatientRepository(string databaseFilePath)
			: base(databaseFilePath)
		{
		}

		/// <summary>
		/// Returns the first row with a matching Id, or null when there is no such row or that
		/// patient is archived.
		/// </summary>
		public IPatient GetById(uint id)
		{
			Patient entity = null;
			using (DbConnection dbConn = CreateConnection())
			{
				dbConn.Open();
				using (DbCommand dbCommand = dbConn.CreateCommand())
				{
					dbCommand.CommandText =
						$"SELECT {AllFields} FROM {TableName} WHERE {PrimaryKeyField} = @primaryKey AND (Archive = 0)";
					dbCommand.Parameters.Add(CreateParameter("@primaryKey", id));

					using (DbDataReader dataReader = dbCommand.ExecuteReader())
					{
						if (dataReader.Read())
						{
							entity = ReadAsEntity(dataReader);
						}
					}
				}

				dbConn.Close();
			}

			return entity;
		}

		/// <summary>
		/// Builds one Patient per non-archived row and returns an empty list, not null, when there
		/// are none.
		/// </summary>
		public ICollection<IPatient> GetAll()
		{
			List<IPatient> entities = new List<IPatient>();
			using (DbConnection dbConn = CreateConnection())
			{
				dbConn.Open();
				using (DbCommand dbCommand = dbConn.CreateCommand())
				{
					dbCommand.CommandText = $"SELECT {AllFields} FROM {TableName} WHERE (Archive = 0)";
					using (DbDataReader dataReader = dbCommand.ExecuteReader())
					{
						while (dataReader.Read())
						{
							Patient entity = ReadAsEntity(dataReader);
							entities.Add(entity);
						}
					}
				}

				dbConn.Close();
			}

			return entities;
		}

		public ICollection<IPatient> GetRecentlyAccessed(int count)
		{
			List<IPatient> entities = new List<IPatient>();
			using (DbConnection dbConn = CreateConnection())
			{
				dbConn.Open();

				using (DbCommand dbCommand = dbConn.CreateCommand())
				{
					// The query starts from Examination and groups by patient, ordered by each
					// patient's latest examination time. Only patients with at least one
					// examination appear, and the Archive test on Patient also drops examinations
					// with no matching patient. For example, count 5 returns at most the five
					// patients examined most recently. The count is written into TOP directly
					// rather than bound as a parameter.
					dbCommand.CommandText =
						$"SELECT TOP({count}) Patient.Id, Patient.FirstName, Patient.LastName, MAX(Examination.DateTime) AS LastExamDateTime, Patient.Gender, Patient.DateOfBirth, Patient.Height, Patient.EthnicOrigin, Patient.Factor, Patient.PatientNumber, Patient.Weight, Patient.Smoker, Patient.DateCreated, Patient.BMI, patient.BSA FROM Examination LEFT OUTER JOIN Patient ON Examination.PatientId = Patient.Id WHERE        (Patient.Archive = 0) GROUP BY Patient.Id, Patient.FirstName, Patient.LastName, Patient.Gender, Patient.DateOfBirth, Patient.Height, Patient.EthnicOrigin, Patient.Factor, Patient.PatientNumber, Patient.Weight, Patient.Smoker, Patient.DateCreated, Patient.BMI, Patient.BSA ORDER BY LastExamDateTime DESC";

					using (DbDataReader dataReader = dbCommand.ExecuteReader())
					{
						while (dataReader.Read())
						{
							Patient entity = ReadAsEntity(dataReader);
							entities.Add(entity);
						}
					}
				}

				dbConn.Close();
			}

			return entities;
		}

		public ICollection<IPatient> GetRecentlyCreated(int count)
		{
			List<IPatient> entities = new List<IPatient>();
			using (DbConnection dbConn = CreateConnection())
			{
				dbConn.Open();

				using (DbCommand dbCommand = dbConn.CreateCommand())
				{
					// Returns at most count non-archived patients, with the newest DateCreated
					// first.
					dbCommand.CommandText =
						$"SELECT TOP({count}) Patient.Id, Patient.FirstName, Patient.LastName, Patient.Gender, Patient.DateOfBirth, Patient.Height, Patient.EthnicOrigin, Patient.Factor, Patient.PatientNumber, Patient.Weight, Patient.Smoker, Patient.DateCreated, Patient.BMI, patient.BSA FROM Patient WHERE        (Patient.Archive = 0) ORDER BY Patient.DateCreated DESC";

					using (DbDataReader dataReader = dbCommand.ExecuteReader())
					{
						while (dataReader.Read())
						{
							Patient entity = ReadAsEntity(dataReader);
							entities.Add(entity);
						}
					}
				}

				dbConn.Close();
			}

			return entities;
		}

		public ICollection<IPatient> Find(string searchText)
		{
			List<IPatient> entities = new List<IPatient>();
			using (DbConnection dbConn = CreateConnection())
			{
				dbConn.Open();
				using (DbCommand dbCommand = dbConn.CreateCommand())
				{
					// A lone "*" becomes "%", which matches every non-null value. Any other text
					// is wrapped for a substring match: "mit" becomes "%mit%" and matches "Smith"
					// in the patient number, first name or last name. The same value is bound
					// three times because each placeholder needs its own parameter.
					if (searchText == "*")
					{
						searchText = "%";
					}
					else
					{
						searchText = $"%{searchText}%";
					}

					dbCommand.CommandText =
						$"SELECT {AllFields} FROM {TableName} WHERE (Archive = 0) AND ((PatientNumber LIKE @patientNumber) OR (FirstName LIKE @firstName) OR (LastName LIKE @lastName))";
					dbCommand.Parameters.Add(CreateParameter("@patientNumber", searchText));
					dbCommand.Parameters.Add(CreateParameter("@firstName", searchText));
					dbCommand.Parameters.Add(CreateParameter("@lastName", searchText));

					using (DbDataReader dataReader = dbCommand.ExecuteReader())
					{
						while (dataReader.Read())
						{
							Patient entity = ReadAsEntity(dataReader);
							entities.Add(entity);
						}
					}
				}

				dbConn.Close();
			}

			return entities;

		}

		/// <summary>
		/// Runs a full select and throws the reader away, so its only effect is to throw when the
		/// file, the connection or the Patient table cannot be used.
		/// </summary>
		public void Test()
		{
			using (DbConnection dbConn = CreateConnection())
			{
				dbConn.Open();
				using (DbCommand dbCommand = dbConn.CreateCommand())
				{
					dbCommand.CommandText = $"SELECT * FROM {TableName}";
					using (DbDataReader dataReader = dbCommand.ExecuteReader())
					{
					}
				}

				dbConn.Close();
			}
		}

		/// <summary>
		/// Inserts the patient only if no row already has its PatientId. On success it writes the
		/// generated Id back into entity.PatientId, and it may also set entity.DateCreated.
		/// </summary>
		public void Add(IPatient entity)
		{
			if (!entity.DateCreated.HasValue)
			{
				entity.DateCreated = DateTime.Now;
			}
			using (DbConnection dbConn = CreateConnection())
			{
				// The connection is opened here because Fill and Update leave an already open
				// connection open. That lets GetLastAutoId run on the same connection as the
				// insert.
				dbConn.Open();
				using (DbCommand dbCmd = dbConn.CreateCommand())
				{
					// Selecting by the current PatientId gives the adapter the table schema. It
					// also shows whether a row with that Id already exists, archived or not.
					dbCmd.CommandText = $"SELECT {AllFields} FROM {TableName} WHERE {PrimaryKeyField} = @primaryKey";
					dbCmd.Parameters.Add(CreateParameter("@primaryKey", entity.PatientId));

					using (DbDataAdapter dataAdapter = Factory.CreateDataAdapter())
					{
						DataTable dataTable = new DataTable();
						if (dataAdapter != null)
						{
							dataAdapter.SelectCommand = dbCmd;
							dataAdapter.Fill(dataTable);
							using (DbCommandBuilder dbCommandBuilder = Factory.CreateCommandBuilder())
							{
								if (dbCommandBuilder != null)
								{
									dbCommandBuilder.DataAdapter = dataAdapter;
									dbCommandBuilder.ConflictOption = ConflictOption.CompareRowVersion;
									// The builder derives the INSERT from the select's columns.
									// The Id column is never assigned by WriteAsEntity, so the
									// database generates it.
									dataAdapter.InsertCommand = dbCommandBuilder.GetInsertCommand();
								}

								// When a row with this Id already exists, nothing is written and
								// PatientId keeps its value.
								if (dataTable.Rows.Count == 0)
								{
									DataRow dataRow = dataTable.NewRow();
									WriteAsEntity(dataRow, entity);
									dataTable.Rows.Add(dataRow);
									dataAdapter.Update(dataTable);
									entity.PatientId = (uint)GetLastAutoId(dbConn);
								}
							}
						}
					}
				}

				dbConn.Close();
			}
		}

		/// <summary>
		/// Fill and Update open and close the connection themselves when it is closed, so no
		/// explicit Open is needed. The patient's row must exist, or Rows[0] throws. WriteAsEntity
		/// sets Archive to 0, so modifying an archived patient brings it back into the read
		/// results.
		/// </summary>
		public void Modify(IPatient entity)
		{
			using (DbConnection dbConn = CreateConnection())
			{
				using (DbCommand dbCmd = dbConn.CreateCommand())
				{
					dbCmd.CommandText = $"SELECT {AllFields} FROM {TableName} WHERE {PrimaryKeyField} = @primaryKey";
					dbCmd.Parameters.Add(CreateParameter("@primaryKey", entity.PatientId));

					using (DbDataAdapter dataAdapter = Factory.CreateDataAdapter())
					{
						DataTable dataTable = new DataTable();
						if (dataAdapter != null)
						{
							dataAdapter.SelectCommand = dbCmd;
							dataAdapter.Fill(dataTable);
							using (DbCommandBuilder dbCommandBuilder = Factory.CreateCommandBuilder())
							{
								if (dbCommandBuilder != null)
								{
									dbCommandBuilder.DataAdapter = dataAdapter;
									dbCommandBuilder.ConflictOption = ConflictOption.CompareRowVersion;
									dataAdapter.UpdateCommand = dbCommandBuilder.GetUpdateCommand();
								}

								DataRow dataRow = dataTable.Rows[0];
								WriteAsEntity(dataRow, entity);

								dataAdapter.Update(dataTable);
							}
						}
					}
				}
			}
		}

		public void Delete(IPatient entity)
		{
			using (DbConnection dbConn = CreateConnection())
			{
				dbConn.Open();
				using (DbCommand dbCommand = dbConn.CreateCommand())
				{
					// This is a soft delete. An unknown Id matches no rows and changes nothing,
					// and the affected count is not checked.
					dbCommand.CommandText = $"UPDATE {TableName} SET Archive=1 WHERE {PrimaryKeyField} = @primaryKey";
					dbCommand.Parameters.Add(CreateParameter("@primaryKey", entity.PatientId));
					dbCommand.ExecuteNonQuery();
				}

				dbConn.Close();
			}
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Matches the patient number exactly and returns the first non-archived match, or null
		/// when there is none.
		/// </summary>
		public IPatient GetByPatientNumber(string patientNumber)
		{
			Patient entity = null;

			using (DbConnection dbConn = CreateConnection())
			{
				dbConn.Open();
				using (DbCommand dbCommand = dbConn.CreateCommand())
				{
					dbCommand.CommandText =
						$"SELECT {AllFields} FROM {TableName} WHERE {PatientNumberField} = @value AND (Archive = 0)";
					dbCommand.Parameters.Add(CreateParameter("@value", patientNumber));

					using (DbDataReader dataReader = dbCommand.ExecuteReader())
					{
						if (dataReader.Read())
						{
							entity = ReadAsEntity(dataReader);
						}
					}
				}

				dbConn.Close();
			}

			return entity;
		}

		public IPatient GetByNameDob(string firstname, string lastname, DateTime dob)
		{
			Patient entity = null;
			using (DbConnection dbConn = CreateConnection())
			{
				dbConn.Open();
				using (DbCommand dbCommand = dbConn.CreateCommand())
				{
					// All three values must match exactly. Because dob is a DateTime, a stored
					// time part must match too. Only the first matching row is returned.
					dbCommand.CommandText =
						$"SELECT {AllFields} FROM {TableName} WHERE {"FirstName"} = @firstName AND {"LastName"} = @lastName AND {"DateOfBirth"} = @dob AND (Archive = 0)";
					dbCommand.Parameters.Add(CreateParameter("@firstName", firstname));
					dbCommand.Parameters.Add(CreateParameter("@lastName", lastname));
					dbCommand.Parameters.Add(CreateParameter("@dob", dob));

					using (DbDataReader dataReader = dbCommand.ExecuteReader())
					{
						if (dataReader.Read())
						{
							entity = ReadAsEntity(dataReader);
						}
					}
				}

				dbConn.Close();
			}

			return entity;
		}

		public IPatient GetByDobDoc(DateTime dob, DateTime DateCreated)
		{
			Patient entity = null;
			using (DbConnection dbConn = CreateConnection())
			{
				dbConn.Open();
				using (DbCommand dbCommand = dbConn.CreateCommand())
				{
					// Matches birth date and creation timestamp exactly, including the time part.
					// Returns the first non-archived match or null.
					dbCommand.CommandText =
						$"SELECT {AllFields} FROM {TableName} WHERE {"DateOfBirth"} = @dob AND {"DateCreated"} = @doc AND (Archive = 0)";
					dbCommand.Parameters.Add(CreateParameter("@dob", dob));
					dbCommand.Parameters.Add(CreateParameter("@doc", DateCreated));

					using (DbDataReader dataReader = dbCommand.ExecuteReader())
					{
						if (dataReader.Read())
						{
							entity = ReadAsEntity(dataReader);
						}
					}
				}

				dbConn.Close();
			}

			return entity;
		}

		public IPatient GetByNameDobPatNum(string firstname, string lastname, DateTime dob, string patnum)
		{
			Patient entity = null;
			using (DbConnection dbConn = CreateConnection())
			{
				dbConn.Open();
				using (DbCommand dbCommand = dbConn.CreateCommand())
				{
					// Adds the patient number to the name-and-birth-date match. All four values
					// must be equal.
					dbCommand.CommandText =
						$"SELECT {AllFields} FROM {TableName} WHERE {"FirstName"} = @firstName AND {"LastName"} = @lastName AND {"DateOfBirth"} = @dob AND {"PatientNumber"} = @patientNumber AND (Archive = 0)";
					dbCommand.Parameters.Add(CreateParameter("@firstName", firstname));
					dbCommand.Parameters.Add(CreateParameter("@lastName", lastname));
					dbCommand.Parameters.Add(CreateParameter("@dob", dob));
					dbCommand.Parameters.Add(CreateParameter("@patientNumber", patnum));

					using (DbDataReader dataReader = dbCommand.ExecuteReader())
					{
						if (dataReader.Read())
						{
							entity = ReadAsEntity(dataReader);
						}
					}
				}

				dbConn.Close();
			}

			return entity;
		}

		/// <summary>
		/// Each read loads and parses the settings XML file again. ReadAsEntity reads it once for
		/// every row it converts.
		/// </summary>
		private NormalValueSetType CurrentValueSet
		{
			get
			{
				SpiroConnectSettings spiroConnectSettings = new SpiroConnectSettings();
				SpiroConnectSettingsXmlFileStorage xmlFileStorage =
					new SpiroConnectSettingsXmlFileStorage(SpiroConnectSettings.GetFilePath());
				SpiroConnectSettings spiroConnectFile = xmlFileStorage.Load();
				return spiroConnectFile.SpirometrySettings.NormalValueSet;
			}
			set
			{
				CurrentValueSet = value;
			}
		}

		/// <summary>
		/// Reads only the columns below by name, so every query that feeds it must return at least
		/// these. Extra columns such as LastExamDateTime are ignored.
		/// </summary>
		protected Patient ReadAsEntity(DbDataReader dataReader)
		{
			Patient p = new Patient(CurrentValueSet);

			p.PatientId = Convert.ToUInt32(dataReader[PrimaryKeyField]);
			p.FirstName = dataReader["FirstName"].ToString();
			p.LastName = dataReader["LastName"].ToString();
			p.PatientNumber = dataReader[PatientNumberField].ToString();
			p.Gender = (Gender)Convert.ToInt32(dataReader["Gender"]);
			p.DateOfBirth = Convert.ToDateTime(dataReader["DateOfBirth"]);
			p.Height = (float)Convert.ToDecimal(dataReader["Height"]);
			// This value is unboxed directly rather than converted, so the column's stored type
			// must match the enum's underlying type exactly.
			p.EthnicOrigin = (EthnicOrigin)dataReader["EthnicOrigin"];
			p.Factor = (float)Convert.ToDecimal(dataReader["Factor"]);
			p.Smoker = (Smoker)Convert.ToInt32(dataReader["Smoker"]);
			// A null Weight becomes 0, and a null DateCreated becomes a null DateTime?.
			if (dataReader["Weight"] == DBNull.Value)
			{
				p.Weight = 0;
			}
			else
			{
				p.Weight = (float)Convert.ToDecimal(dataReader["Weight"]);
			}

			if (dataReader["DateCreated"] == DBNull.Value)
			{
				p.DateCreated = default(DateTime?);
			}
			else
			{
				p.DateCreated = Convert.ToDateTime(dataReader["DateCreated"]);
			}

			return p;
		}

		/// <summary>
		/// Copies every column except Id, which the database generates. Archive is always reset to
		/// 0, and a null DateCreated is stored as DBNull.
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
			dataRow["Archive"] = 0;
			dataRow["Weight"] = entity.Weight;
			dataRow["Smoker"] = entity.Smoker;
			if (!entity.DateCreated.HasValue)
			{
				dataRow["DateCreated"] = DBNull.Value;
			}
			else
			{
				dataRow["DateCreated"] = entity.DateCreated;
			}
			dataRow["BMI"] = entity.BMI;
			dataRow["BSA"] = entity.BSA;
		}
	}
}
