/*
 * Creates database files and asks the user where they live. CreateDatabase writes the template
 * bytes given at construction to a path. The two prompt methods show Windows Forms save and open
 * dialogs that start in a shared documents folder, which is created on demand. Both prompts return
 * an empty string when the user cancels.
 */
using SpiroConnect.Common.DataAccess;
using LorveTor.Common;
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SpiroConnect.DataAccess.SqlServerCe
{
    public class SqlServerCeDatabaseManager : IDatabaseManager
    {
        private readonly byte[] dbResource;
        private readonly IResourceProvider resourceProvider;

        private readonly string _defaultInitialFolder;

        public SqlServerCeDatabaseManager(byte[] dbResource, IResourceProvider resourceProvider)
        {
            this.dbResource = dbResource;
            this.resourceProvider = resourceProvider;
            // A shared documents folder for all users, with a trailing separator already in place
            // for the dialogs.
            _defaultInitialFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "SpiroConnect", "Database") + Path.DirectorySeparatorChar;
        }

        public void CreateDatabase(string databaseFilePath)
        {
            // WriteAllBytes creates the file or overwrites an existing one, so choosing an
            // existing path replaces that database with the empty template.
            File.WriteAllBytes(databaseFilePath, dbResource);
        }


        public string CreateDatabasePrompt()
        {
            // Created first so the dialog can open in this folder even on a fresh machine.
            if (!Directory.Exists(_defaultInitialFolder))
            {
                Directory.CreateDirectory(_defaultInitialFolder);
            }

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = resourceProvider.GetString("DatabaseFileFilter");
            saveFileDialog.InitialDirectory = _defaultInitialFolder;
            // With AddExtension and DefaultExt set, a name typed without an extension gets ".scd"
            // appended.
            saveFileDialog.FileName = "SpiroConnect Database.scd";

            saveFileDialog.DefaultExt = "scd";
            saveFileDialog.AddExtension = true;
            saveFileDialog.SupportMultiDottedExtensions = false;

            // Any result other than OK, such as Cancel, yields the empty string, which callers
            // must treat as "no file chosen".
            if (saveFileDialog.ShowDialog() != DialogResult.OK)
            {
                return string.Empty;
            }

            return saveFileDialog.FileName;
        }

        public string SelectDatabasePrompt()
        {
            if (!Directory.Exists(_defaultInitialFolder))
            {
                Directory.CreateDirectory(_defaultInitialFolder);
            }

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = resourceProvider.GetString("DatabaseFileFilter");
            openFileDialog.InitialDirectory = _defaultInitialFolder;
            // Only an existing file can be chosen.
            openFileDialog.CheckFileExists = true;

            openFileDialog.DefaultExt = "scd";
            openFileDialog.AddExtension = true;

            if (openFileDialog.ShowDialog() != DialogResult.OK)
            {
                return string.Empty;
            }

            return openFileDialog.FileName;
        }

        public void AnonymiseDatabase()
        {
           
        }
    }
}
