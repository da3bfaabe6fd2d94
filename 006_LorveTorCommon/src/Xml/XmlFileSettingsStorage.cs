/*
 * Stores a settings object of type T in one XML file. Each Load and Save builds a fresh
 * XmlFileSettings on the path, and subclasses supply the mapping by overriding ParseXml and
 * ComposeXml, whose base versions return null and write nothing.
 */
using System.IO;

namespace LorveTor.Common.Xml
{
    public class XmlFileSettingsStorage<T> : ISettingsStorage<T> where T : class
    {
        private readonly string _filePath;

        public XmlFileSettingsStorage(string filePath)
        {
            _filePath = filePath;
            // Runs in the constructor so the folder exists before any Save. A relative path
            // resolves against the current directory.
            EnsurePathExists();
        }

        private void EnsurePathExists()
        {
            var directory = System.IO.Path.GetDirectoryName(Path.GetFullPath(_filePath));
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        public virtual T Load()
        {
            var configSettings = new XmlFileSettings(_filePath);
            try
            {
                configSettings.LoadFile();
            }
            catch (FileNotFoundException)
            {
                // A missing file yields null rather than an error, while other load failures, such
                // as malformed XML, propagate to the caller.
                return default(T);
            }

            return ParseXml(configSettings);
        }

        public virtual void Save(T setting)
        {
            var configSettings = new XmlFileSettings(_filePath);
            ComposeXml(configSettings, setting);
            configSettings.SaveFile();
        }

        protected virtual T ParseXml(XmlFileSettings configSettings)
        {
            return default(T);
        }

        protected virtual void ComposeXml(XmlFileSettings configSettings, T settings)
        {
        }
    }
}
