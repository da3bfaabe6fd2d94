using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using LorveTor.Common;
using LorveTor.WindowsForms.Printing;
using SpiroConnect.Common.Settings;
using SpiroConnect.Tests.LiveTesting;
using SpiroConnectPcSoftware.Printing;
using SpiroConnectPcSoftware.ViewModels.General;
using Xunit;

namespace SpiroConnect.Tests.Calibration
{
    /// <summary>
    /// J21: the calibration history beside the last database, filtered before it is printed.
    /// </summary>
    [Collection(EmulatedDeviceCollection.Name)]
    public class CalibrationHistoryFilterTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sc-calibhist-" + Guid.NewGuid().ToString("N"));
        private readonly IResourceProvider resources = new LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager);

        public CalibrationHistoryFilterTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// The serial number chosen in the list (padded to six digits by the reader) keeps only that
        /// meter's rows, newest first, for the print preview; rows split at a decimal comma are
        /// mended and checked against the 6 % limit.
        /// </summary>
        [Fact]
        public void SerialNumberFilterKeepsThatMetersRowsNewestFirst()
        {
            var csv = new StringBuilder("Type,SerialNumber,CheckDate,Firmware,LastCalibration,LastCheck,PrevPplExp,PrevPplInsp,NewPplExp,NewPplInsp,LowVolExp,LowVolInsp,MidVolExp,MidVolInsp,HighVolExp,HighVolInsp,AveVolExp,AveVolInsp,ErrExp,ErrInsp,Result,UserName\n");
            var ok = resources.GetString("CalibrationResultOk");
            var serials = new[] { "4711", "815", "4711", "815", "4711" };
            for (int i = 0; i < serials.Length; i++)
            {
                var date = DateTime.Today.AddDays(-10 + i).ToString();
                csv.Append($"Check,{serials[i]},{date},2.31,{date},{date},98.5,101.2,98.5,101.2,3.02,2.98,2.99,3.01,3.03,3.02,3.01,3.00,0.4,0.1,{ok},tech{i}\n");
            }
            // A row written with a decimal comma (36 fields), its expired error 6.5 %.
            var last = DateTime.Today.AddDays(-4).ToString();
            csv.Append($"Check,815,{last},2.31,{last},{last},98,5,101,2,98,5,101,2,3,02,2,98,2,99,3,01,3,03,3,02,3,01,3,00,6,5,0,1,{ok},tech5\n");
            File.WriteAllText(Path.Combine(folder, "calibration.csv"), csv.ToString(), Encoding.UTF8);
            var settings = new SpiroConnectSettings();
            settings.GeneralSettings.LastDatabasePath = Path.Combine(folder, "spiro.scd");
            var vm = new CalibrationHistoryViewModel(settings, resources, null);
            vm.InitialiseAsync().Wait();
            vm.SelectedSerialNumber = "000815";
            List<string[]> printed = null;

            var errors = EmulatedDeviceLoop.Run(() =>
            {
                // The preview is modal: a timer takes its document and closes it.
                var timer = new Timer { Interval = 50 };
                timer.Tick += (sender, args) =>
                {
                    var preview = Application.OpenForms.OfType<EnhancedPrintPreviewDialog>().FirstOrDefault(o => o.Visible);
                    if (preview == null)
                        return;
                    printed = (List<string[]>)typeof(CalibHistoryPrintDocument)
                        .GetField("_linesToPrint", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(preview.Document);
                    preview.Close();
                };
                timer.Start();
                vm.PrintCalibHistoryCommand.Execute(null);
                timer.Stop();
            });

            Assert.Empty(errors);
            Assert.Equal(new[] { "-", "000815", "004711" }, vm.SerialNumberList);
            Assert.Equal(new[] { "tech5", "tech3", "tech1" }, printed.Select(o => o[21]));
            // The split decimals are joined again, and an error of 6 % or more is out of range.
            Assert.Equal(new[] { "3.01", "3.00", "6.5", "0.1", resources.GetString("CalibrationResultOutOfRange") }, printed[0].Skip(16).Take(5));
            Assert.Equal(ok, printed[1][20]);
        }
    }
}
