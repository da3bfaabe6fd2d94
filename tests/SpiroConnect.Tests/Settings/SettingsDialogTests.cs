/*
 * Tests the settings storage. Each test writes a fresh Settings.xml into a temp folder of its own
 * through SpiroConnectSettingsXmlFileStorage. It then changes the settings, either through the
 * settings view models or by editing the XML directly. Finally it loads the file again with a new
 * storage object and checks the values. The language test also writes the current user's registry
 * and puts the earlier value back in a finally block. The collection keeps that test from running
 * alongside other registry readers. Dispose removes the temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LorveTor.Business;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Common;
using LorveTor.Common.Units;
using Microsoft.Win32;
using SpiroConnect.Common.Settings;
using SpiroConnectPcSoftware.ViewModels.Settings;
using Xunit;

namespace SpiroConnect.Tests.Settings
{
    /// <summary>
    /// Runs alone: the language is kept in the user's registry, which every new settings object reads.
    /// </summary>
    [CollectionDefinition("Registry language", DisableParallelization = true)]
    public class RegistryLanguageCollection
    {
    }

    /// <summary>
    /// The settings dialog's storage: tab view models over Settings.xml, and the language kept for the
    /// next start.
    /// </summary>
    [Collection("Registry language")]
    public class SettingsDialogTests : IDisposable
    {
        private const string RegistryPath = @"Software\LorveTor Ltd\Spiro Connect Data Manager";
        /// <summary>
        /// The GUID gives each test instance its own folder, because xUnit builds a new instance
        /// per test, so tests never read each other's Settings.xml.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sc-settings-dlg-" + Guid.NewGuid().ToString("N"));
        private readonly string file;

        public SettingsDialogTests()
        {
            file = Path.Combine(folder, "Settings.xml");
        }

        public void Dispose()
        {
            // Guarded because a test may end before anything has created the folder.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        [Fact]
        public void ChangesMadeOnTheTabsAreStoredInSettingsXmlAndReadBack()
        {
            // Defaults are saved and then loaded, so the view model starts from the settings
            // object as it is read from disk.
            var storage = new SpiroConnectSettingsXmlFileStorage(file);
            storage.Save(new SpiroConnectSettings());
            SpiroConnectSettings settings = storage.Load();
            var vm = new SettingsViewModel(settings, new LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager));

            vm.SpirometrySettingsViewModel.SelectedAcceptanceCriteria =
                vm.SpirometrySettingsViewModel.AcceptanceCriteria.First(c => c.Key == AcceptanceCriteriaTypes.Custom);
            vm.SpirometrySettingsViewModel.CustomAcceptanceTolerance = 175;
            vm.SpirometryPrintSettingsViewModel.ReportTitle = "Clinic 7";
            DisplayParameter forced = vm.DisplayParametersSettingsViewModel.ForcedParameters.First();
            DisplayParameter relaxed = vm.DisplayParametersSettingsViewModel.RelaxedParameters.First();
            // Each flag is flipped from its current value, so the test sees a change whatever the
            // default is. For example, a parameter shown by default becomes hidden.
            bool forcedShown = !forced.Value, relaxedShown = !relaxed.Value;
            forced.Value = forcedShown;
            relaxed.Value = relaxedShown;

            // The change flag is checked before Update, while the edits still live only in the
            // view models.
            Assert.True(vm.ChangesDetected);
            Assert.True(vm.SpirometrySettingsViewModel.IsCustomAcceptanceCriteria);
            // Update writes the tab values back into the settings object given to the view model.
            // Only after that does saving the same object put them in the file, so this order
            // matters.
            vm.Update();
            storage.Save(settings);
            // A new storage object forces the values to come from the file rather than from
            // anything held in memory.
            SpiroConnectSettings loaded = new SpiroConnectSettingsXmlFileStorage(file).Load();

            Assert.Equal(AcceptanceCriteriaTypes.Custom, loaded.SpirometrySettings.AcceptanceCriteria);
            // The tolerance is unsigned, hence the uint literal.
            Assert.Equal(175u, loaded.SpirometrySettings.CustomAcceptanceCriteriaSettings.Tolerance);
            Assert.Equal("Clinic 7", loaded.SpirometryPrintSettings.ReportTitle);
            Assert.Equal(forcedShown, loaded.SpirometrySettings.DisplayParameters[forced.Parameter]);
            Assert.Equal(relaxedShown, loaded.SpirometrySettings.DisplayParameters[relaxed.Parameter]);
        }

        [Fact]
        public void ASettingsFileWithoutTheBestCriteriaOrUnitsLoadsTheirDefaults()
        {
            new SpiroConnectSettingsXmlFileStorage(file).Save(new SpiroConnectSettings());
            var xml = XDocument.Load(file);
            // Elements are removed at any depth, matched by local name only, so namespaces on the
            // saved document do not matter.
            xml.Descendants().Where(o => new[] { "ForcedBestCriteria", "HeightUnits", "WeightUnits" }.Contains(o.Name.LocalName)).Remove();
            xml.Save(file);

            SpiroConnectSettings loaded = new SpiroConnectSettingsXmlFileStorage(file).Load();

            // With the elements gone, the loader must supply these defaults instead of failing or
            // leaving them unset.
            Assert.Equal(ForcedBestCriteria.Fev1AndFvc, loaded.SpirometrySettings.ForcedBestCriteria);
            Assert.Equal(HeightUnit.Cm, loaded.DisplaySettings.HeightUnits);
            Assert.Equal(WeightUnit.Kg, loaded.DisplaySettings.WeightUnits);
        }

        [Fact]
        public void TheChosenLanguageIsReadBackAtTheNextStart()
        {
            // The current value is kept so the finally block can put the registry back as it was.
            string before = SpiroConnectSettings.ReadUiCultureFromRegistry();
            try
            {
                new SpiroConnectSettingsXmlFileStorage(file).Save(new SpiroConnectSettings());
                // The chosen culture always differs from the earlier one, so a stale registry
                // value cannot make the test pass.
                string chosen = before == "fr" ? "nl" : "fr";

                SpiroConnectSettings.WriteUiCultureToRegistry(chosen);

                Assert.Equal(chosen, SpiroConnectSettings.ReadUiCultureFromRegistry());
                // The file was saved before the registry changed, so a loaded UiCulture equal to
                // the chosen value must come from the registry.
                SpiroConnectSettings next = new SpiroConnectSettingsXmlFileStorage(file).Load();
                Assert.Equal(chosen, next.GeneralSettings.UiCulture);
            }
            finally
            {
                // If there was no value before, the one this test wrote is deleted. The
                // null-conditional handles a missing key, and false stops DeleteValue throwing
                // when the value is absent.
                if (string.IsNullOrEmpty(before))
                    Registry.CurrentUser.OpenSubKey(RegistryPath, true)?.DeleteValue("UiCulture", false);
                else
                    SpiroConnectSettings.WriteUiCultureToRegistry(before);
            }
        }
    }
}
