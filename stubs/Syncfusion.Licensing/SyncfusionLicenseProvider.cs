// Stand-in for Syncfusion.Licensing (the chart vendor's licence registration), which can't be had
// here. It only keeps the key it is given; nothing checks it.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>
        /// The key last registered
        /// </summary>
        public static string LicenseKey { get; private set; }

        public static void RegisterLicense(string licenseKey)
        {
            LicenseKey = licenseKey;
        }
    }
}
