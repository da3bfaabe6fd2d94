using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LorveTor.Common;
using SpiroConnect.Common.Settings;
using SpiroConnect.Tests.LiveTesting;
using SpiroConnectPcSoftware.Calibration;
using SpiroConnectPcSoftware.ViewModels.Calibration;
using Xunit;

namespace SpiroConnect.Tests.Calibration
{
    /// <summary>
    /// J15: a calibration check with the 3 L syringe on the emulated meter, driven as the space key
    /// drives it, ending in the results form.
    /// </summary>
    [Collection(EmulatedDeviceCollection.Name)]
    public class CalibrationCheckTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sc-calib-" + Guid.NewGuid().ToString("N"));
        private readonly IResourceProvider resources = new LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager);

        public CalibrationCheckTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// Three strokes, then "Don't update" in the results form: the check is saved to the meter
        /// and a row goes into the calibration.csv beside the database.
        /// </summary>
        [Fact]
        public void ThreeStrokesAndKeepingTheFactorAddACalibrationRow()
        {
            bool closeRequested = false;
            string[] prompts = new string[3];

            var errors = EmulatedDeviceLoop.Run(() =>
            {
                var device = EmulatedDeviceLoop.ConnectEmulatedDevice();
                var vm = new CalibrationViewModel(Path.Combine(folder, "spiro.scd"), new SpiroConnectSettings().DisplaySettings, device, resources, null);
                vm.CloseRequested += (sender, args) => closeRequested = true;

                // The results form is modal: a timer presses its button once it shows.
                var timer = new Timer { Interval = 50 };
                timer.Tick += (sender, args) =>
                {
                    var form = Application.OpenForms.OfType<FormCalResults>().FirstOrDefault(o => o.Visible);
                    var button = form?.Controls.OfType<Button>().FirstOrDefault(o => o.Text == resources.GetString("CalibDontUpdate") && o.Enabled);
                    button?.PerformClick();
                };
                timer.Start();

                vm.DoNextStep();
                for (int stroke = 0; stroke < 3; stroke++)
                {
                    Assert.True(EmulatedDeviceLoop.PumpUntil(() => vm.IsBlowComplete, 10000), "no result for stroke " + (stroke + 1));
                    prompts[stroke] = vm.PromptText;
                    vm.DoNextStep();
                }
                timer.Stop();
            });

            Assert.Empty(errors);
            Assert.True(closeRequested);
            Assert.Equal(string.Format(resources.GetString("CalibrationResultShort"), "3.02", "2.98"), prompts[0]);
            var row = Assert.Single(new CalibrationCsvFileReader(Path.Combine(folder, "calibration.csv")).ReadLines());
            Assert.Equal(22, row.Length);
            Assert.Equal("Check", row[0]);
            Assert.Equal(new[] { "3.02", "2.98", "2.99", "3.01", "3.03", "3.02", "3.01", "3.00" }, row.Skip(10).Take(8));
            Assert.Equal(resources.GetString("CalibrationResultOk"), row[20]);
        }
    }
}
