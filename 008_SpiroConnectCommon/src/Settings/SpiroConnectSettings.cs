/*
 * Groups the general, display, spirometry, print and web-service settings into one object. It also
 * gives static helpers for the per-user settings file location and for the UI culture kept in the
 * current user's registry hive. The constructor reads the culture from the registry once and
 * passes that same value to the display, spirometry and print settings. As a result, their
 * culture-dependent defaults all agree at construction time.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace SpiroConnect.Common.Settings
{
    /// <summary>
    /// Defines a collection of user definable settings.
    /// </summary>
    public class SpiroConnectSettings
    {
        #region Fields

        public const uint CurrentSettingsVersion = 2;

        private const string RegistryPath = @"Software\LorveTor Ltd\Spiro Connect Data Manager";
        private const string RegistryValueName = "UiCulture";

        #endregion

        #region Constructors

        public SpiroConnectSettings()
        {
            // This reads an empty string when no culture has been written yet.
            var uiCulture = ReadUiCultureFromRegistry();

            GeneralSettings = new GeneralSettings();
            DisplaySettings = new DisplaySettings(uiCulture);
            SpirometrySettings = new SpirometrySettings(uiCulture);
            SpirometryPrintSettings = new SpirometryPrintSettings(uiCulture);
            SpirometryCaldemexSettings = new SpirometryCaldemexSettings();
        }

        #endregion

        #region Properties

        public GeneralSettings GeneralSettings { get; set; }

        public DisplaySettings DisplaySettings { get; set; }

        public SpirometrySettings SpirometrySettings { get; set; }

        public SpirometryPrintSettings SpirometryPrintSettings { get; set; }

        public SpirometryCaldemexSettings SpirometryCaldemexSettings { get; set; }
        
        #endregion

        /// <summary>
        /// Resolves to the roaming application-data folder, plus "SpiroConnect\Settings.xml".
        /// </summary>
        public static string GetFilePath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "SpiroConnect", "Settings.xml");
        }

        public static string GetFolderPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Unlike GetFilePath, this returns the folder itself with a trailing separator, so
            // callers can append a file name by plain concatenation.
            return Path.Combine(appData, "SpiroConnect") + Path.DirectorySeparatorChar;
        }

        public static string ReadUiCultureFromRegistry()
        {
            // The key is opened with write access even though it is only read. A missing key
            // returns null and falls through to the empty result.
            RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(RegistryPath, true);
            if (registryKey != null)
            {
                object value = registryKey.GetValue(RegistryValueName);
                if (value != null)
                    return value.ToString();
            }

            // This is reached both when the key is absent and when the value is absent.
            return string.Empty;
        }

        public static void WriteUiCultureToRegistry(string uiCulture)
        {
            // CreateSubKey opens the key if it exists or creates it. The value is always stored as
            // a registry string.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key.SetValue(RegistryValueName, uiCulture, RegistryValueKind.String);
        }
    }
}
