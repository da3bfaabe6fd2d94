/*
 * Builds the SQLite data-access objects for one database file. Each repository and the version
 * manager are created new on every call and bound to the path held at that moment. The database
 * manager is given the embedded empty-database bytes and the resource provider instead of the
 * path. DatabaseExists only checks whether that file is on disk.
 */
using System.IO;
using LorveTor.Common;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Properties;

namespace SpiroConnect.DataAccess.SqLite
{
    public class SqLiteDatabaseFactory : IDatabaseFactory
    {
        readonly byte[] dbResource;
        readonly IResourceProvider resourceProvider;
        
        /// <summary>
        /// Settable after construction, but repositories already created keep the path they were
        /// given, so only later Create calls see a new value.
        /// </summary>
        public string DatabaseFilePath { get; set; }

        public bool DatabaseExists()
        {
            return File.Exists(DatabaseFilePath);
        }

        public SqLiteDatabaseFactory(string databaseFilePath, IResourceProvider resourceProvider)
        {
            DatabaseFilePath = databaseFilePath;
            // The empty database image that SqLiteDatabaseManager.CreateDatabase writes out as a
            // new file.
            dbResource = Resources.EmptySqliteSpiroConnectDatabase;
            this.resourceProvider = resourceProvider;
        }

        #region CreateRepository

        public IPatientRepository CreatePatientRepository()
        {
            return new SqLitePatientRepository(DatabaseFilePath);
        }

        public IExaminationRepository CreateExaminationRepository()
        {
            return new SqLiteExaminationRepository(DatabaseFilePath);
        }

        public IForcedTestRepository CreateForcedTestRepository()
        {
            return new SqLiteForcedTestRepository(DatabaseFilePath);
        }

        public IRelaxedTestRepository CreateRelaxedTestRepository()
        {
            return new SqLiteRelaxedTestRepository(DatabaseFilePath);
        }

        public IDatabaseManager CreateDatabaseManager()
        {
            return new SqLiteDatabaseManager(dbResource, resourceProvider);
        }

        public IDatabaseVersionManager CreateDatabaseVersionManager()
        {
            return new SqLiteDatabaseVersionManager(DatabaseFilePath, resourceProvider);
        }

        #endregion
    }
}
