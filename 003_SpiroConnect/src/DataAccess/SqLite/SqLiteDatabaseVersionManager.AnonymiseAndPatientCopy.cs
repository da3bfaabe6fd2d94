#region Using Statements

using System.Collections.Generic;
using System.Data.Common;

#endregion

namespace SpiroConnect.DataAccess.SqLite
{
	/// <summary>
	/// The patient copy run by the version 5 upgrade and the anonymisation of a whole database.
	/// </summary>
	public partial class SqLiteDatabaseVersionManager
	{
		#region Private Fields

		/// <summary>
		/// First name given to every patient by AnonymiseDatabase; the last name and the patient
		/// number become the patient's id.
		/// </summary>
		private const string AnonymousFirstName = "Anonymous";

		#endregion

		#region Public Methods

		/// <summary>
		/// Replaces what identifies a patient (first and last name, patient number) in the Patient
		/// table and in the examinations' copies of the patient, all in one transaction. Gender, date
		/// of birth, height, weight, ethnic origin and the other values the predicted values and the
		/// results need are kept. Each patient becomes "Anonymous" with its id as last name and
		/// number, so the patients stay apart; examinations whose patient row is gone get their
		/// PatientId in the same way.
		/// </summary>
		public void AnonymiseDatabase()
		{
			using (var connection = this.CreateConnection())
			{
				connection.Open();

				var patientIds = new List<long>();
				using (var selectCommand = connection.CreateCommand())
				{
					selectCommand.CommandText = "SELECT Id FROM Patient UNION SELECT PatientId FROM Examination WHERE PatientId IS NOT NULL";
					using (var reader = selectCommand.ExecuteReader())
					{
						while (reader.Read())
						{
							patientIds.Add(reader.GetInt64(0));
						}
					}
				}

				using (var transaction = connection.BeginTransaction())
				{
					foreach (var patientId in patientIds)
					{
						var anonymousNumber = patientId.ToString();

						// The patient row and the patient copies in its examinations.
						foreach (var commandText in new[]
						{
							"UPDATE Patient SET FirstName = @FirstName, LastName = @LastName, PatientNumber = @PatientNumber WHERE Id = @PatientId",
							"UPDATE Examination SET Exam_FirstName = @FirstName, Exam_LastName = @LastName, Exam_PatientNumber = @PatientNumber WHERE PatientId = @PatientId"
						})
						{
							using (var command = connection.CreateCommand())
							{
								command.Transaction = transaction;
								command.CommandText = commandText;
								AddParameter(command, "@FirstName", AnonymousFirstName);
								AddParameter(command, "@LastName", anonymousNumber);
								AddParameter(command, "@PatientNumber", anonymousNumber);
								AddParameter(command, "@PatientId", patientId);
								command.ExecuteNonQuery();
							}
						}
					}

					transaction.Commit();
				}

				connection.Close();
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Copies each patient's details into the Exam_ columns (added by the version 5 scripts) of
		/// that patient's examinations, so every examination keeps the patient as they were then.
		/// </summary>
		private void PerformPatientCopy()
		{
			using (var connection = this.CreateConnection())
			{
				connection.Open();
				using (var selectCommand = connection.CreateCommand())
				{
					selectCommand.CommandText = "SELECT patient.* from patient";
					// The reader stays open while each update runs on the same connection.
					using (var reader = selectCommand.ExecuteReader())
					{
						while (reader.Read())
						{
							using (var updateCommand = connection.CreateCommand())
							{
								updateCommand.CommandText =
									"UPDATE examination set Exam_FirstName = @FirstName,Exam_LastName = @LastName, Exam_Gender = @Gender, Exam_DateOfBirth = @DateOfBirth, Exam_Height = @Height, Exam_EthnicOrigin = @EthnicOrigin, Exam_Factor = @Factor, Exam_PatientNumber = @PatientNumber, Exam_Weight = @Weight where patientid = @patientid";
								updateCommand.Parameters.AddRange(new DbParameter[]
								{
									CreateParameter("@FirstName", reader["FirstName"]),
									CreateParameter("@LastName", reader["LastName"]),
									CreateParameter("@Gender", reader["Gender"]),
									CreateParameter("@DateOfBirth", reader["DateOfBirth"]),
									CreateParameter("@Height", reader["Height"]),
									CreateParameter("@EthnicOrigin", reader["EthnicOrigin"]),
									CreateParameter("@Factor", reader["Factor"]),
									CreateParameter("@PatientNumber", reader["PatientNumber"]),
									CreateParameter("@Weight", reader["Weight"]),
									CreateParameter("@patientid", reader["Id"])
								});

								updateCommand.ExecuteNonQuery();
							}
						}
					}
				}

				connection.Close();
			}
		}

		#endregion
	}
}
