using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Business.Spirometry.Quality.Ats;
using LorveTor.Common;
using SpiroConnect.Common.Settings;
using SpiroConnect.LiveController;
using SpiroConnectPcSoftware.ViewModels.LiveTesting;
using SpiroConnectPcSoftware.ViewModels.Tests;
using Xunit;

namespace SpiroConnect.Tests.LiveTesting
{
    /// <summary>
    /// J11 and J12: forced and relaxed blows on the emulated meter through the live view models, as
    /// the examination review starts them.
    /// </summary>
    [Collection(EmulatedDeviceCollection.Name)]
    public class LiveBlowTests
    {
        private readonly IResourceProvider resources = new LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager);

        /// <summary>
        /// The live samples and pulses go into the new test, the exhale time shows in the feedback
        /// text (the emulated 6 s curve rises from 10 ms, so 5 whole seconds), and the incentive
        /// target is the set percentage of the predicted FEV1. The results themselves (measurements,
        /// quality, results.csv) are handled in OnDeviceResults, which reads WPF's
        /// Application.Current.Properties[ApplicationProperty.BlowType]: Mono has no
        /// PresentationFramework, so there the handler stops before its first line.
        /// </summary>
        [Fact]
        public void ForcedBlowFillsTheLiveTest()
        {
            var patient = new Patient(NormalValueSetType.Eccs)
            {
                PatientNumber = "L1", FirstName = "Ann", LastName = "Blow", Gender = Gender.Female, EthnicOrigin = EthnicOrigin.Caucasian,
                Factor = 1, DateOfBirth = DateTime.Today.AddYears(-50), Height = 165, Weight = 60
            };
            var exam = new SpirometryExamination { DateTime = DateTime.Now, Patient = patient };
            var settings = new SpiroConnectSettings().SpirometrySettings;
            var predicted = new NormalValueList { new NormalValue(SpirometryParameter.Fev1, 3.0, 2.2, 3.8, 0.4, "") };
            LiveTestingForcedSpirometryViewModel vm = null;
            var points = new List<LiveData>();
            double[] results = null;

            var errors = EmulatedDeviceLoop.Run(() =>
            {
                var device = EmulatedDeviceLoop.ConnectEmulatedDevice();
                device.onData += data => points.Add(data);
                device.onResults += (count, values) => results = values;
                var incentive = new IncentiveAnimationViewModel(exam, predicted, NormalValueGraphDisplayType.None, resources, settings)
                {
                    IncentiveTargetFirstTest = 80
                };
                vm = new LiveTestingForcedSpirometryViewModel(patient, incentive, predicted, NormalValueGraphDisplayType.None,
                    new AtsQualityCalculator(patient, AtsQualityFlags.GoodBlow, settings.GetQualityBitfield()), device, resources, exam,
                    settings, EmulatedDeviceLoop.Logger);

                vm.StartBlow();
                Assert.True(EmulatedDeviceLoop.PumpUntil(() => results != null, 10000), "no forced results");
            });

            // Raised when the results reach OnDeviceResults: WPF is not there under Mono.
            Assert.Contains("PresentationFramework", Assert.IsType<FileNotFoundException>(Assert.Single(errors)).Message);
            var test = Assert.IsType<SpirometryForcedTest>(vm.CurrentTest);
            Assert.Equal(points.Count, test.LiveData.Count);
            Assert.Equal(points.Last().volume, test.LiveData.Last().Volume);
            Assert.Equal(points.Count, test.PulseData.Count);
            Assert.Equal(2.4, vm.IncentiveAnimationViewModel.TargetVolume, 6);
            Assert.Equal(resources.GetString("exhaledDuration") + " 5 " + resources.GetString("secondsString"), vm.FeedbackText);
        }

        /// <summary>
        /// J12: a relaxed blow ends in a relaxed test with the device's VC and the meter's serial
        /// number; only raising BlowComplete (LiveTestingViewModelBase.RaiseBlowComplete, which
        /// also holds the Application.Current branch of forced tests) needs WPF.
        /// </summary>
        [Fact]
        public void RelaxedBlowEndsInATestWithTheDevicesVc()
        {
            var patient = new Patient(NormalValueSetType.Eccs) { Gender = Gender.Male, DateOfBirth = DateTime.Today.AddYears(-40), Height = 180, Weight = 80 };
            var exam = new SpirometryExamination { DateTime = DateTime.Now, Patient = patient };
            LiveTestingRelaxedSpirometryViewModel vm = null;
            var points = new List<LiveData>();
            double[] results = null;

            var errors = EmulatedDeviceLoop.Run(() =>
            {
                var device = EmulatedDeviceLoop.ConnectEmulatedDevice();
                device.onData += data => points.Add(data);
                device.onResults += (count, values) => results = values;
                vm = new LiveTestingRelaxedSpirometryViewModel(patient, device, resources, exam, new SpiroConnectSettings().SpirometrySettings);

                vm.StartBlow();
                Assert.True(EmulatedDeviceLoop.PumpUntil(() => results != null, 15000), "no relaxed results");
            });

            Assert.Contains("PresentationFramework", Assert.IsType<FileNotFoundException>(Assert.Single(errors)).Message);
            var test = Assert.IsType<SpirometryRelaxedTest>(vm.CurrentTest);
            Assert.Equal(LiveTestingState.BlowComplete, vm.LiveTestingState);
            Assert.Equal(results[0], test.GetMeasurement(SpirometryParameter.Vc).Value);
            Assert.Equal("EMU00001", test.UnitSN);
            Assert.Equal(points.Last().volume, test.LiveData.Last().Volume);
        }
    }
}
