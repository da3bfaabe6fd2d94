/*
 * Hands out SQL Server CE repositories, each built on the current DatabaseFilePath. The database
 * manager receives the template bytes and the resource provider instead of the path, and the
 * version manager receives both the path and the resource provider.
 */
using SpiroConnect.Common.DataAccess;
using LorveTor.Common;
using System.IO;

namespace SpiroConnect.DataAccess.SqlServerCe
{
    public class SqlServerCeDatabaseFactory : IDatabaseFactory
    {
        /// <summary>
        /// Settable and read again on every Create call, so changing it affects only objects
        /// created afterwards.
        /// </summary>
        public string DatabaseFilePath { get; set; }

        private readonly byte[] dbResource;
        private readonly IResourceProvider resourceProvider;

        public SqlServerCeDatabaseFactory(string databaseFilePath, byte[] dbResource, IResourceProvider resourceProvider)
        {
            this.DatabaseFilePath = databaseFilePath;
            this.dbResource = dbResource;
            this.resourceProvider = resourceProvider;
        }


        /// <summary>
        /// Checks only that a file is present at the path, not that it is a usable database.
        /// </summary>
        public bool DatabaseExists()
        {
            return File.Exists(DatabaseFilePath);
        }


        public IPatientRepository CreatePatientRepository()
        {
            return new SqlServerCePatientRepository(DatabaseFilePath);
        }


        public IExaminationRepository CreateExaminationRepository()
        {
            return new SqlServerCeExaminationRepository(DatabaseFilePath);
        }


        public IForcedTestRepository CreateForcedTestRepository()
        {
            return new SqlServerCeForcedTestRepository(DatabaseFilePath);
        }


        public IRelaxedTestRepository CreateRelaxedTestRepository()
        {
            return new SqlServerCeRelaxedTestRepository(DatabaseFilePath);
        }


        public IDatabaseManager CreateDatabaseManager()
        {
            return new SqlServerCeDatabaseManager(dbResource, resourceProvider);
        }


        public IDatabaseVersionManager CreateDatabaseVersionManager()
        {
            return new SqlServerCeDatabaseVersionManager(DatabaseFilePath, resourceProvider);
        }
    }
}
