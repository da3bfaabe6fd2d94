/*
 * Drives an incentive animation by computing a target volume. The target comes from the best
 * forced test for a stage, or from the predicted FEV1 when no best test is found. Target, current
 * volume and resets are raised as events for listeners, alongside property notifications. The
 * choice between the dandelion and building animations starts from the settings and drives the two
 * visibility properties. The exam, normal values and settings passed to the constructor are read
 * later by CalculateTarget and ExpOnlyMode.
 */
using System;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.Incentive;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Common;
using LorveTor.Wpf.Mvvm;
using SpiroConnect;
using SpiroConnect.Common.Settings;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace SpiroConnectPcSoftware.ViewModels.LiveTesting
{
    public class IncentiveAnimationViewModel : ViewModelBase
    {

        #region Public Properties

        /// <summary>
        /// Listeners learn of resets, target changes and volume changes through these events.
        /// VolumeUpdated carries the value without the class storing it.
        /// </summary>
        public event EventHandler AnimationReset;
        public event EventHandler<double> TargetVolumeUpdated;
        public event EventHandler<double> VolumeUpdated;

        #endregion Public Properties

        public IncentiveAnimationViewModel(
            SpirometryExamination exam, 
            NormalValueList normalValueList, 
            NormalValueGraphDisplayType predictedValueGraphDisplay, 
            IResourceProvider resourceProvider,
            SpirometrySettings settings)
        {

            this.exam = exam;
            this.normalValueList = normalValueList;

            this._resourceProvider = resourceProvider;
            this._settings = settings;

            // The graph control is built only when a resource provider is given, so the
            // parameterless constructor leaves FlowVolumeGraphControl null.
            if (resourceProvider != null)
            {
                var flowVolumeGraphControl = new FlowVolumeGraphControl
                {
                    TitleY = this._resourceProvider.GetString("FlowAxisLabel"),
                    TitleX = this._resourceProvider.GetString("VolumeAxisLabel"),
                    PredictedValues = this.normalValueList,
                    PredictedDisplayType = predictedValueGraphDisplay,
                    ExpOnlyMode = settings.ExpiratoryOnlyMode,
                };
                this.FlowVolumeGraphControl = flowVolumeGraphControl;
            }

            // The parameterless form has no settings and keeps the first option.
            this.localIncentiveOption = this._settings?.IncentiveSettings.DisplayOption ?? default(IncentiveOptionEnum);

            // Without a resource provider the options have no text.
            this.IncentiveDisplayOption = new ObservableCollection<KeyValuePair<IncentiveOptionEnum, string>>()
            {
                new KeyValuePair<IncentiveOptionEnum, string>(IncentiveOptionEnum.BuildingElectricity, resourceProvider?.GetString("IncentivePowerBuilding")),
                new KeyValuePair<IncentiveOptionEnum, string>(IncentiveOptionEnum.BlowDandelion, resourceProvider?.GetString("IncentiveBlowDandelion")),
            };
        }

        public IncentiveAnimationViewModel() : this(null, null, NormalValueGraphDisplayType.None, null, null) { }

        private readonly SpirometryExamination exam;
        private readonly NormalValueList normalValueList;
        private IResourceProvider _resourceProvider;
        private double targetVolume;
        private SpirometrySettings _settings;
        private IncentiveOptionEnum localIncentiveOption;

        public ICollection<KeyValuePair<IncentiveOptionEnum, string>> IncentiveDisplayOption { get; set; }

        /// <summary>
        /// The getter returns the entry that matches the stored setting. The setter changes only
        /// the local choice and raises the dependent visibility properties; it does not write the
        /// setting.
        /// </summary>
        public KeyValuePair<IncentiveOptionEnum, string> ChildIncentiveOption
        {
            get
            {
                return this.IncentiveDisplayOption.FirstOrDefault(d => d.Key == this._settings.IncentiveSettings.DisplayOption);
            }
            set
            {
                LocalIncentiveOption = value.Key;
                NotifyPropertyChanged(() => UseDandelionAnimation);
                NotifyPropertyChanged(() => DandelionVisibility);
                NotifyPropertyChanged(() => BuildingVisibility);
            }
        }

        public IncentiveOptionEnum LocalIncentiveOption
        {
            get { return this.localIncentiveOption; }
            // No notification is raised here; ChildIncentiveOption raises the change events after
            // setting this.
            set
            {
                this.localIncentiveOption = value;            
            }
        }

        /// <summary>
        /// Exactly one of the two visibilities is Visible at a time, and both are derived from
        /// UseDandelionAnimation.
        /// </summary>
        public Visibility DandelionVisibility
        {
            get
            {
                if (UseDandelionAnimation)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        public Visibility BuildingVisibility
        {
            get
            {
                if (UseDandelionAnimation)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }


        public bool UseDandelionAnimation
        {
            get
            {
                return this.LocalIncentiveOption == IncentiveOptionEnum.BlowDandelion;
            }
        }

        public FlowVolumeGraphControl FlowVolumeGraphControl { get; set; }

        /// <summary>
        /// Setting TargetVolume to 0 raises TargetVolumeUpdated with 0 and makes TargetExists false
        /// before AnimationReset is raised.
        /// </summary>
        public void Reset()
        {
            this.TargetVolume = 0;
            this.AnimationReset?.Invoke(this, new EventArgs());
        }

        public void SetVolume(double value)
        {
            this.VolumeUpdated?.Invoke(this, value);
        }

        /// <summary>
        /// Every assignment, even of an unchanged value, raises TargetVolumeUpdated and
        /// notifications for TargetVolume and TargetExists.
        /// </summary>
        public double TargetVolume
        {
            get { return targetVolume; }
            protected set
            {
                this.targetVolume = value;
                this.TargetVolumeUpdated?.Invoke(this, value);
                this.NotifyPropertyChanged(() => TargetVolume);
                this.NotifyPropertyChanged(() => TargetExists);
            }
        }

        /// <summary>
        /// These are the FEV1 percentages used by CalculateTarget. Both start at 0, which gives a
        /// computed target of 0 until the caller sets them.
        /// </summary>
        public ushort IncentiveTargetFirstTest { get; set; }
        public ushort IncentiveTargetSubsequentTests { get; set; }

        public bool TargetExists
        {
            get
            {
                return this.TargetVolume > 0;
            }
        }

        public void CalculateTarget(ushort stage)
        {
            // With a best forced test for the stage, the target is its FEV1 times
            // IncentiveTargetSubsequentTests over 100; for example, 4 and 75 give 3. If that test
            // has no FEV1, the target stays 0. Without a best test, the predicted FEV1 times
            // IncentiveTargetFirstTest over 100 is used, so 5 and 80 give 4. With no predicted
            // value, the fixed 2.8 applies.
            var targetVolume = 0D;

            var forcedBestTest = new ForcedBestTestCalculator(this.exam, this._settings.ForcedBestCriteria).GetBestTest(stage, LorveTor.Business.TestType.ForcedSpirometry) as SpirometryForcedTest;
            if (forcedBestTest != null)
            {
                var fev1 = forcedBestTest.GetMeasurement(SpirometryParameter.Fev1);
                if (fev1 != null)
                {
                    targetVolume = (fev1.Value * this.IncentiveTargetSubsequentTests) / 100;
                }
            }
            else
            {

                var fev1NormalValue = this.normalValueList.GetNormalValue(SpirometryParameter.Fev1);

                if (fev1NormalValue != null)
                {
                    targetVolume = (fev1NormalValue.Value * this.IncentiveTargetFirstTest) / 100;
                }
                else
                {
                    targetVolume = 2.8;
                }
            }

            // Assigning through the property raises the target events even when the value is 0.
            this.TargetVolume = targetVolume;
        }

        public bool ExpOnlyMode
        {
            // Reads and writes the shared settings object, so a mode change is seen by anything
            // else holding those settings.
            get { return this._settings.ExpiratoryOnlyMode; }
            set
            {
                this._settings.ExpiratoryOnlyMode = value;
                NotifyPropertyChanged(() => ExpOnlyMode);
            }
        }
        /// <summary>
        /// The width is 1000 in expiratory-only mode and 500 otherwise.
        /// </summary>
        public int GraphWidth
        {
            get
            {
                if (ExpOnlyMode)
                    return 1000;
                return 500;
            }
        }

    }
}
