namespace SpiroConnect.Common.Settings
{
    /// <summary>
    /// Defines general application settings.
    /// </summary>
    public class GeneralSettings
    {
        public bool UseDeviceEmulator { get; set; }

        /// <summary>
        /// Gets or sets whether to use serial communications or USB.
        /// </summary>
        public bool UseSerialComms { get; set; }
        
        public bool AllowGsDevice { get; set; }

        public string LastDatabasePath { get; set; }

        public string UiCulture { get; set; }

        public GeneralSettings()
        {
            UseDeviceEmulator = false;
            UseSerialComms = false;
            // Dutch is the default interface culture here. The settings constructor reads the
            // language from the registry instead.
            UiCulture = "nl";
            AllowGsDevice = false;
        }
    }
}
