/*
 * Tests the update check against a revision file the test writes itself. The constructor points
 * the program's UpdateCheckUrl setting at a file URI in a temp folder of its own, and Dispose
 * restores the old URL and deletes the folder. The check runs in the background and signals
 * completion through PropertyChanged or the notifier's events. Each test waits on an event handle
 * with a timeout. The synchronization context is cleared only while the check starts, so its
 * callbacks do not post back to the test thread that then blocks in Wait.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using LorveTor.Common;
using SpiroConnectPcSoftware.Updating;
using SpiroConnectPcSoftware.Updating.WebUpdate;
using SpiroConnectPcSoftware.ViewModels.Updates;
using Xunit;

namespace SpiroConnect.Tests.Updates
{
    /// <summary>
    /// The software update check against a revision file written by the test, found through the
    /// program's UpdateCheckUrl setting.
    /// </summary>
    public class UpdateCheckTests : IDisposable
    {
        private static readonly IResourceProvider Rp = new LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager);
        /// <summary>
        /// The GUID keeps each test's revision file apart.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sc-update-" + Guid.NewGuid().ToString("N"));
        private readonly object oldUrl;

        /// <summary>The program's (internal) Properties.Settings.Default.</summary>
        private static ApplicationSettingsBase AppSettings =>
            (ApplicationSettingsBase)typeof(WebUpdateChecker).Assembly.GetType("SpiroConnectPcSoftware.Properties.Settings")
                .GetProperty("Default").GetValue(null);

        public UpdateCheckTests()
        {
            Directory.CreateDirectory(folder);
            oldUrl = AppSettings["UpdateCheckUrl"];
            AppSettings["UpdateCheckUrl"] = new Uri(Path.Combine(folder, "revision.xml")).AbsoluteUri;
        }

        public void Dispose()
        {
            AppSettings["UpdateCheckUrl"] = oldUrl;
            Directory.Delete(folder, true);
        }

        /// <summary>Writes the file the check fetches: the setting's "revision" is localised.</summary>
        private void WriteRevisionFile(string content)
        {
            // The "revision" part of the name is replaced by its localised string, so the file
            // lands at the name the check asks for.
            File.WriteAllText(Path.Combine(folder, "revision.xml".Replace("revision", Rp.GetString("revision"))), content);
        }

        /// <summary>
        /// The download URL that a newer version should hand back unchanged.
        /// </summary>
        private static string RevisionXml(string version) =>
            "<revision><version>" + version + "</version><url>http://127.0.0.1/SpiroConnectSetup.exe</url></revision>";

        private static CheckForUpdatesViewModel RunCheck()
        {
            var vm = new CheckForUpdatesViewModel(Rp, null);
            var done = new ManualResetEventSlim();
            // A change of IsUpdateAvailable marks the end of the check.
            vm.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(vm.IsUpdateAvailable)) done.Set(); };
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try { vm.Start(); }
            finally { SynchronizationContext.SetSynchronizationContext(context); }
            // The timeout makes a hung check fail the test instead of blocking it.
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)), "the check did not finish");
            return vm;
        }

        [Fact]
        public void TheCheckOffersTheDownloadOnlyForANewerVersion()
        {
            // The version of the assembly that holds the checker, used as the running program's
            // version.
            Version app = typeof(WebUpdateChecker).Assembly.GetName().Version;

            WriteRevisionFile(RevisionXml(new Version(app.Major + 1, app.Minor, app.Build, app.Revision).ToString()));
            var newer = RunCheck();
            Assert.True(newer.IsUpdateAvailable);
            Assert.Equal("http://127.0.0.1/SpiroConnectSetup.exe", newer.NewVersionDownloadUrl);

            // An equal version must not count as an update, and the status must report that none
            // was found.
            WriteRevisionFile(RevisionXml(app.ToString()));
            var same = RunCheck();
            Assert.False(same.IsUpdateAvailable);
            Assert.Equal(Rp.GetString("NoUpdatesFound"), same.Status);
        }

        [Fact]
        public void ABadRevisionFileIsAFailedCheck()
        {
            // The revision element is never closed, so the file cannot be parsed.
            WriteRevisionFile("<revision><version>9.0</version>");
            // The URL is localised the same way as the file name, because the notifier is built
            // directly rather than through the view model.
            string url = ((string)AppSettings["UpdateCheckUrl"]).Replace("revision", Rp.GetString("revision"));
            var notifier = new ApplicationUpdateNotifier(new WebUpdateChecker(url));
            // A null value means neither event fired. Both handlers set the handle, so the Wait
            // below ends on either outcome.
            bool? failed = null;
            var done = new ManualResetEventSlim();
            notifier.CheckForUpdateFinished += (s, e) => { failed = false; done.Set(); };
            notifier.CheckForUpdateFailed += (s, e) => { failed = true; done.Set(); };
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try { notifier.StartCheckingAsync(); }
            finally { SynchronizationContext.SetSynchronizationContext(context); }

            Assert.True(done.Wait(TimeSpan.FromSeconds(20)), "the check did not finish");
            Assert.True(failed);
            Assert.Contains("Failed to read revision data", notifier.Error.Message);
        }
    }
}
