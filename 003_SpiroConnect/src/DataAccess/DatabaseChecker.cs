/*
 * Checks whether the configured database can be used by building a patient repository from the
 * factory and calling its Test method. Any exception becomes a false result and is passed to
 * subscribers of DatabaseExistFailure. VersionUpdateScript pairs a version number with the text of
 * an upgrade script.
 */
using SpiroConnect.Common.DataAccess;
using LorveTor.Common;
using System;

namespace SpiroConnect.DataAccess
{
    public class VersionUpdateScript
    {
        public VersionUpdateScript(uint version, string upgradeScript)
        {
            Version = version;
            UpgradeScript = upgradeScript;
        }

        public uint Version { get; private set; }
        public string UpgradeScript { get; private set; }
    }

    public class DatabaseChecker
    {
        private readonly IDatabaseFactory databaseFactory;
        private readonly IResourceProvider resourceProvider;

        public event EventHandler<Exception> DatabaseExistFailure;

        public DatabaseChecker(IDatabaseFactory databaseFactory, IResourceProvider resourceProvider)
        {
            this.databaseFactory = databaseFactory;
            this.resourceProvider = resourceProvider;
        }

        /// <summary>
        /// Returns true only when Test returns without throwing. Every exception type is caught, so
        /// the event is the caller's only way to learn the cause; with no subscribers the cause is
        /// lost.
        /// </summary>
        public bool DataBaseIsValid()
        {
            try
            {
                databaseFactory.CreatePatientRepository().Test();
                return true;
            }
            catch (Exception e)
            {
                if (DatabaseExistFailure != null)
                {
                    DatabaseExistFailure(this, e);
                }
                return false;
            }            
        }
    }
}
