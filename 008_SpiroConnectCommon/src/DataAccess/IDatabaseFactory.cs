/*
 * Declares factory methods that return the patient, examination, forced test and relaxed test
 * repositories plus the database and version managers, alongside a settable database file path and
 * an existence check.
 */
using LorveTor.Business;

namespace SpiroConnect.Common.DataAccess
{
	public interface IDatabaseFactory
	{
		IPatientRepository CreatePatientRepository();
		IExaminationRepository CreateExaminationRepository();
		IForcedTestRepository CreateForcedTestRepository();
		IRelaxedTestRepository CreateRelaxedTestRepository();
		IDatabaseManager CreateDatabaseManager();
        IDatabaseVersionManager CreateDatabaseVersionManager();

		string DatabaseFilePath { get; set; }

		bool DatabaseExists();

	}
}
