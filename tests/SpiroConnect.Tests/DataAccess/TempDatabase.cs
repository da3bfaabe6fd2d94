/*
 * Gives each derived test class its own folder under the temp path, holding a new database made
 * through the SQLite factory, and deletes the folder in Dispose. The constructor runs its steps in
 * a fixed order: it starts the logger singleton, makes sure a settings file exists before any
 * repository reads it, and then creates the database file. Subclasses build their repositories
 * from Factory, find the file at DatabasePath and make sample patients with NewPatient.
 */
using System;
using System.IO;
using LorveTor.Business;
using LorveTor.Common;
using LorveTor.Common.Logging;
using LorveTor.Common.Patterns;
using SpiroConnect.Common.Settings;
using SpiroConnect.DataAccess.SqLite;

namespace SpiroConnect.Tests.DataAccess
{
    /// <summary>
    /// A temp folder with a new SQLite database made by the program (File > New), removed afterwards.
    /// </summary>
    public abstract class TempDatabase : IDisposable
    {
        /// <summary>
        /// A new GUID in "N" form (32 hex digits, no hyphens) gives every instance a separate
        /// folder, so test classes running side by side never share a database.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "sc-db-" + Guid.NewGuid().ToString("N"));
        protected readonly IResourceProvider Resources = new LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager);
        protected readonly string DatabasePath;
        protected readonly SqLiteDatabaseFactory Factory;

        /// <summary>
        /// Static, so instances of every test class lock the same object.
        /// </summary>
        private static readonly object SettingsLock = new object();

        protected TempDatabase()
        {
            Singleton<ILogger>.Initialise(new DefaultLoggerFactory());
            Directory.CreateDirectory(Folder);

            // The repositories take the normal value set from the stored settings, which start-up
            // always creates.
            var settingsPath = SpiroConnectSettings.GetFilePath();
            lock (SettingsLock)
            {
                // The existence check and the save sit under one lock, so two constructors running
                // at once cannot both find the file missing and both write it.
                if (!File.Exists(settingsPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
                    new SpiroConnectSettingsXmlFileStorage(settingsPath).Save(new SpiroConnectSettings());
                }
            }

            DatabasePath = Path.Combine(Folder, "SpiroConnect Database.scd");
            Factory = new SqLiteDatabaseFactory(DatabasePath, Resources);
            Factory.CreateDatabaseManager().CreateDatabase(DatabasePath);
        }

        protected static Patient NewPatient(string firstName, string lastName, string number)
        {
            return new Patient(NormalValueSetType.Eccs)
            {
                FirstName = firstName, LastName = lastName, PatientNumber = number,
                Gender = Gender.Female, EthnicOrigin = EthnicOrigin.Caucasian, Factor = 1, Smoker = Smoker.ExSmoker,
                DateOfBirth = new DateTime(1970, 3, 15), Height = 165.5f, Weight = 60, PackYears = 12
            };
        }

        public void Dispose()
        {
            // An IOException during the delete is swallowed, so the folder is left in the temp
            // path instead of failing the test; other exceptions still propagate.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
