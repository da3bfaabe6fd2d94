using System;
using System.IO;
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
        private class ThrowingReporter : IExceptionReporter
        {
            public void ReportException(Exception exception) => throw exception;
            public void ReportException(string errorMessage, Exception exception) => throw new Exception(errorMessage, exception);
        }

        [Fact]
        public void NewDatabaseKeepsTheOldFileAsBackupAndValidatesAtTheLatestVersion()
        {
            var path = Path.Combine(Folder, "Practice.scd");
            File.WriteAllText(path, "an older file at the chosen name");
            var factory = new SqLiteDatabaseFactory("", Resources);
            var startup = new StartupViewModel(factory, new ThrowingReporter(), Resources);

            startup.CreateNewDatabase(path);

            Assert.Equal("an older file at the chosen name", File.ReadAllText(path + ".existingDb.bkp"));
            Assert.True(startup.ConvertAndValidateDatabase(path));
            Assert.Equal(path, factory.DatabaseFilePath);
            Assert.False(factory.CreateDatabaseVersionManager().CheckIsUpgradeRequired());
            Assert.Empty(factory.CreatePatientRepository().GetRecentlyCreated(10));
        }
    }
}
