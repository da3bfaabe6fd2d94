/*
 * Creates database files and asks the user where they are. CreateDatabase copies the
 * empty-database bytes received by the constructor straight to a file. The two prompt methods make
 * sure a default folder under the shared Documents folder exists, show a modal save or open dialog
 * that starts there, and return the chosen path. A cancelled dialog yields string.Empty rather
 * than null, so callers test for an empty string before using the result.
 */
using System;
using System.IO;
using System.Windows.Forms;
using LorveTor.Common;
using LorveTor.Common.Logging;
using LorveTor.Common.Patterns;
using SpiroConnect.Common.DataAccess;

namespace SpiroConnect.DataAccess.SqLite
{
    public class SqLiteDatabaseManager : IDatabaseManager
    {
        readonly byte[] dbResource;
        readonly IResourceProvider _resourceProvider;
        string _defaultInitialFolder;

        public static string DatabaseFilePath { get; set; }

        public SqLiteDatabaseManager(byte[] dbResource, IResourceProvider resourceProvider)
        {
            this.dbResource = dbResource;
            _resourceProvider = resourceProvider;

            // Ends with a separator so the value reads as a folder; it is both the dialogs' start
            // folder and the directory created when missing.
            _defaultInitialFolder =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "SpiroConnect", "Database") + Path.DirectorySeparatorChar;
            Singleton<ILogger>.Instance.Log("_defaultInitialFolder: " + _defaultInitialFolder);
        }

        #region IDatabaseManager

        /// <summary>
        /// File.WriteAllBytes replaces any file already at the path, so calling this on an existing
        /// database overwrites it with the empty image.
        /// </summary>
        public void CreateDatabase(string databaseFilePath)
        {
            // Create an empty database
            File.WriteAllBytes(databaseFilePath, dbResource);
        }

        /// <summary>
        /// Only returns a name and writes no file, so a caller pairs it with CreateDatabase to get
        /// a database on disk. The dialog appends .scd when the user types no extension.
        /// </summary>
        public string CreateDatabasePrompt()
        {
            if (!Directory.Exists(_defaultInitialFolder))
            {
                Singleton<ILogger>.Instance.Log("_defaultInitialFolder not found, creating directory.");
                Directory.CreateDirectory(_defaultInitialFolder);
            }

            var saveFileDialog1 = new SaveFileDialog
            {
                Filter = _resourceProvider.GetString("DatabaseFileFilter"),
                InitialDirectory = _defaultInitialFolder,
                FileName = "SpiroConnect Database.scd",
                DefaultExt = "scd",
                AddExtension = true,
                SupportMultiDottedExtensions = false
            };

            if (saveFileDialog1.ShowDialog() != DialogResult.OK)
                return string.Empty;

            Singleton<ILogger>.Instance.Log("returning from CreateDatabasePrompt() with: " + saveFileDialog1.FileName);
            return saveFileDialog1.FileName;
        }

        public string SelectDatabasePrompt()
        {
            Singleton<ILogger>.Instance.Log("enter SelectDatabasePrompt()");
            if (!Directory.Exists(_defaultInitialFolder))
            {
                Directory.CreateDirectory(_defaultInitialFolder);
            }

            // CheckFileExists makes the dialog refuse names that do not exist, so a non-empty
            // result names a file that existed when it was chosen.
            var openFileDialog1 = new OpenFileDialog
            {
                Filter = _resourceProvider.GetString("DatabaseFileFilter"),
                InitialDirectory = _defaultInitialFolder,
                CheckFileExists = true,
                DefaultExt = "scd",
                AddExtension = true
            };

            if (openFileDialog1.ShowDialog() != DialogResult.OK)
                return string.Empty;

            Singleton<ILogger>.Instance.Log("returning from SelectDatabasePrompt() with: " + openFileDialog1.FileName);
            return openFileDialog1.FileName;
        }

        public void AnonymiseDatabase()
        {
        }

        #endregion
    }
}
