/*
 * Runs the database steps of start-up as StartupViewModel performs them. The test creates a new
 * database over an existing file and checks the backup. It then converts and validates, confirms
 * the factory points at the new file at the latest version with no patients, and compares its
 * schema with a database built from the project's SQL script. Folder and Resources come from
 * TempDatabase.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using LorveTor.Common.ExceptionHandling;
using SpiroConnect.DataAccess.SqLite;
using SpiroConnect.Tests.DataAccess;
using SpiroConnectPcSoftware.ViewModels.Modules;
using Xunit;

namespace SpiroConnect.Tests.Startup
{
    /// <summary>
    /// The database steps of start-up and File > New as StartupViewModel runs them (J01, J05).
    /// </summary>
    public class StartupDatabaseTests : TempDatabase
    {
        /// <summary>
        /// Throws whatever the view model reports, so an error fails the test instead of being
        /// swallowed.
        /// </summary>
        private class ThrowingReporter : IExceptionReporter
        {
            public void ReportException(Exception exception) => throw exception;
            public void ReportException(string errorMessage, Exception exception) => throw new Exception(errorMessage, exception);
        }

        /// <summary>
        /// CallerFilePath supplies this source file's path as it was at build time, so the schema
        /// script is found relative to the test sources, not the output folder.
        /// </summary>
        private static string SourceFolder([CallerFilePath] string path = "") => Path.GetDirectoryName(path);

        [Fact]
        public void NewDatabaseKeepsTheOldFileAsBackupAndValidatesAtTheLatestVersion()
        {
            var path = Path.Combine(Folder, "Practice.scd");
            // A file already at the chosen name, to show it is kept as a backup rather than
            // overwritten.
            File.WriteAllText(path, "an older file at the chosen name");
            var factory = new SqLiteDatabaseFactory("", Resources);
            var startup = new StartupViewModel(factory, new ThrowingReporter(), Resources);

            startup.CreateNewDatabase(path);

            // The backup name is the full path plus ".existingDb.bkp", for example
            // "Practice.scd.existingDb.bkp".
            Assert.Equal("an older file at the chosen name", File.ReadAllText(path + ".existingDb.bkp"));
            Assert.True(startup.ConvertAndValidateDatabase(path));
            Assert.Equal(path, factory.DatabaseFilePath);
            // No upgrade required means the new database was created at the latest version.
            Assert.False(factory.CreateDatabaseVersionManager().CheckIsUpgradeRequired());
            Assert.Empty(factory.CreatePatientRepository().GetRecentlyCreated(10));

            // The shipped template is reproducible from the schema script kept in the project.
            var script = Path.Combine(SourceFolder(), "..", "..", "..", "003_SpiroConnect", "src", "Resources", "EmptySqliteSpiroConnectDatabase.sql");
            var fromScript = Path.Combine(Folder, "from-script.scd");
            // The script is run into a second file, and both schema dumps must match exactly.
            DatabaseTests.Execute(fromScript, File.ReadAllText(script));
            Assert.Equal(DatabaseTests.Dump(fromScript, DatabaseTests.SchemaQuery), DatabaseTests.Dump(path, DatabaseTests.SchemaQuery));
        }
    }
}
