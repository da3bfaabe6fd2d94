/*
 * Presents a SpirometrySettings object to a WPF view. The constructor builds one list of
 * enum-and-label pairs for each choice setting, fetching each label from the resource provider.
 * Each list-backed property then maps between those pairs and an enum field on the model. All
 * other properties read and write model fields directly, some of them inside the nested custom
 * acceptance, trend and incentive settings objects, and every setter raises its own change
 * notification. Only the acceptance criteria selection also notifies a second, derived property.
 */
using System.Collections.Generic;
using System.Linq;
using SpiroConnect.Common.Settings;
using LorveTor.Business;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.Interpretations;
using LorveTor.Business.Spirometry.Incentive;
using LorveTor.Business.Spirometry.Trend;
using LorveTor.Common;
using SpiroConnectPcSoftware;
using LorveTor.Business.Spirometry;
using SpiroConnect.Common;
using LorveTor.Wpf.Mvvm;

namespace SpiroConnectPcSoftware.ViewModels.Settings
{
    public class SpirometrySettingsViewModel : GenericViewModel<SpirometrySettings>
    {
        /// <summary>
        /// Every list is filled once, here, in the order shown, and that is the order a control
        /// bound to it would list the entries. Labels are fetched from resourceProvider at this
        /// point, so they stay as they were when the view model was built. A model value whose key
        /// is missing from its list cannot be picked, and its selection property then reads as the
        /// default pair.
        /// </summary>
        public SpirometrySettingsViewModel(SpirometrySettings spirometrySettings, IResourceProvider resourceProvider)
            : base(spirometrySettings)
        {
            ForcedBestCriteriaTypes = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<ForcedBestCriteria, string>>()
                {
                    new KeyValuePair<ForcedBestCriteria, string>(ForcedBestCriteria.Fev1AndFvc, resourceProvider.GetString("Fev1AndFvc")),
                    new KeyValuePair<ForcedBestCriteria, string>(ForcedBestCriteria.Fev1, resourceProvider.GetString("ParamFev1")),
                    new KeyValuePair<ForcedBestCriteria, string>(ForcedBestCriteria.Fvc, resourceProvider.GetString("ParamFvc")),
                    new KeyValuePair<ForcedBestCriteria, string>(ForcedBestCriteria.Pef, resourceProvider.GetString("ParamPef"))
                };

            // Five normal value sets; the chosen key is stored in Model.NormalValueSet by
            // SelectedNormalValueSetTypeType, not in a field of this class.
            NormalValueSetTypeTypes = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<NormalValueSetType, string>>()
                {
                    new KeyValuePair<NormalValueSetType, string>(NormalValueSetType.Eccs, resourceProvider.GetString("NormalValueSetEccs")),
                    new KeyValuePair<NormalValueSetType, string>(NormalValueSetType.EccsZapletal, resourceProvider.GetString("NormalValueSetEccsZapletal")),
                    new KeyValuePair<NormalValueSetType, string>(NormalValueSetType.Gli, resourceProvider.GetString("NormalValueSetGLI")),
                    new KeyValuePair<NormalValueSetType, string>(NormalValueSetType.GliGlobal, resourceProvider.GetString("NormalValueSetGLIGlobal")),
                    new KeyValuePair<NormalValueSetType, string>(NormalValueSetType.Austrian, resourceProvider.GetString("NormalValueSetAustrian"))
                };

            // Custom must stay in this list. IsCustomAcceptanceCriteria can only become
            // true when it is selectable, and the custom tolerance fields depend on that.
            AcceptanceCriteria = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<AcceptanceCriteriaTypes, string>>()
                {
                    new KeyValuePair<AcceptanceCriteriaTypes, string>(AcceptanceCriteriaTypes.ATSERS2019, resourceProvider.GetString("AcceptanceCriteriaATSERS2019")),
                    new KeyValuePair<AcceptanceCriteriaTypes, string>(AcceptanceCriteriaTypes.BTS, resourceProvider.GetString("AcceptanceCriteriaBTS")),
                    new KeyValuePair<AcceptanceCriteriaTypes, string>(AcceptanceCriteriaTypes.ARTP, resourceProvider.GetString("AcceptanceCriteriaARTP")),
                    new KeyValuePair<AcceptanceCriteriaTypes, string>(AcceptanceCriteriaTypes.Custom, resourceProvider.GetString("AcceptanceCriteriaCustom"))
                };

            NormalValueGraphDisplayTypes = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<NormalValueGraphDisplayType, string>>()
                {
                    new KeyValuePair<NormalValueGraphDisplayType, string>(NormalValueGraphDisplayType.None, resourceProvider.GetString("PredictedDisplayNone")),
                    new KeyValuePair<NormalValueGraphDisplayType, string>(NormalValueGraphDisplayType.Line, resourceProvider.GetString("PredictedDisplayLine")),
                    new KeyValuePair<NormalValueGraphDisplayType, string>(NormalValueGraphDisplayType.Area, resourceProvider.GetString("PredictedDisplayArea"))
                };

            // None is placed last in this list but first in the graph display list above; position
            // affects only the order shown, never the stored enum value.
            InterpretationSchemeTypes = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<InterpretationSchemeType, string>>()
                { 
                    new KeyValuePair<InterpretationSchemeType, string>(InterpretationSchemeType.Ats2021, resourceProvider.GetString("InterpretationAts2021")),
                    new KeyValuePair<InterpretationSchemeType, string>(InterpretationSchemeType.Ats2005, resourceProvider.GetString("InterpretationAts2005")),
                    new KeyValuePair<InterpretationSchemeType, string>(InterpretationSchemeType.Nice2010, resourceProvider.GetString("InterpretationNice2010")),
                    new KeyValuePair<InterpretationSchemeType, string>(InterpretationSchemeType.Artp, resourceProvider.GetString("InterpretationArtp")),
                    new KeyValuePair<InterpretationSchemeType, string>(InterpretationSchemeType.None, resourceProvider.GetString("InterpretationNone"))
                };

            // This list and the stage list below feed SelectedDisplayOption and
            // SelectedStageDisplayOption, which store their keys on Model.TrendSettings rather
            // than on the model itself.
            TrendDisplayOptions = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<TrendOptionEnum, string>>()
                {
                    new KeyValuePair<TrendOptionEnum, string>(TrendOptionEnum.AbsoluteValues, resourceProvider.GetString("TrendAbsoluteValues")),
                    new KeyValuePair<TrendOptionEnum, string>(TrendOptionEnum.PredictedPercentage, resourceProvider.GetString("TrendPredictedPercentage")),
                    new KeyValuePair<TrendOptionEnum, string>(TrendOptionEnum.PredictedZScore, resourceProvider.GetString("TrendPredictedZscore"))
                };

            TrendStageDisplayOptions = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<TrendStageOptionEnum, string>>()
                {
                    new KeyValuePair<TrendStageOptionEnum, string>(TrendStageOptionEnum.AllStages, resourceProvider.GetString("TrendAllStages")),
                    new KeyValuePair<TrendStageOptionEnum, string>(TrendStageOptionEnum.BaseOnly, resourceProvider.GetString("TrendBaseOnly")),
                    new KeyValuePair<TrendStageOptionEnum, string>(TrendStageOptionEnum.PostOnly, resourceProvider.GetString("TrendPostOnly"))
                };

            // Only two incentive options are listed; a model holding any other IncentiveOptionEnum
            // value reads back through ChildIncentiveOption as the default pair.
            IncentiveDisplayOption = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<IncentiveOptionEnum, string>>()
                {
                    new KeyValuePair<IncentiveOptionEnum, string>(IncentiveOptionEnum.BuildingElectricity, resourceProvider.GetString("IncentivePowerBuilding")),
                    new KeyValuePair<IncentiveOptionEnum, string>(IncentiveOptionEnum.BlowDandelion, resourceProvider.GetString("IncentiveBlowDandelion"))
                };
        }

        /// <summary>
        /// Used for be used to view in the Designer only, do not consume in any code
        /// </summary>
        public SpirometrySettingsViewModel()
            : this(new SpirometrySettings(""), new SpiroConnect.LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager))
        {
        }

        /// <summary>
        /// The setter is public. Assigning a new collection raises no notification, and
        /// SelectedForcedBestCriteriaType searches whichever collection is current when it is read.
        /// </summary>
        public ICollection<KeyValuePair<ForcedBestCriteria, string>> ForcedBestCriteriaTypes { get; set; }

        /// <summary>
        /// The selection is stored on the model as the enum key only, and the pair is found again
        /// on each read by matching Model.ForcedBestCriteria against the list. For example, if the
        /// model holds Pef, the getter returns the fourth pair with its localised label. If no
        /// entry matches, FirstOrDefault yields default(KeyValuePair), whose label is null. Each
        /// list-backed property below follows the same pattern.
        /// </summary>
        public KeyValuePair<ForcedBestCriteria, string> SelectedForcedBestCriteriaType
        {
            get
            {
                return ForcedBestCriteriaTypes.FirstOrDefault(d => d.Key == Model.ForcedBestCriteria);
            }
            set
            {
                // Only value.Key is written and the label half of the incoming pair is ignored, so
                // a pair whose key is not in the list would still be stored.
                Model.ForcedBestCriteria = value.Key;
                // Raised after the model write, so a view re-reading the getter finds the pair for
                // the new key.
                this.NotifyPropertyChanged(() => SelectedForcedBestCriteriaType);
            }
        }

        public ICollection<KeyValuePair<NormalValueSetType, string>> NormalValueSetTypeTypes { get; set; }

        public KeyValuePair<NormalValueSetType, string> SelectedNormalValueSetTypeType
        {
            get
            {
                return NormalValueSetTypeTypes.FirstOrDefault(d => d.Key == Model.NormalValueSet);
            }
            set
            {
                Model.NormalValueSet = value.Key;
                this.NotifyPropertyChanged(() => SelectedNormalValueSetTypeType);
            }
        }

        public ICollection<KeyValuePair<AcceptanceCriteriaTypes, string>> AcceptanceCriteria { get; set; }

        public KeyValuePair<AcceptanceCriteriaTypes, string> SelectedAcceptanceCriteria
        {
            get
            {
                // IsCustomAcceptanceCriteria is built on this lookup, so a model value absent from
                // AcceptanceCriteria makes both this property and that flag read as if Custom were
                // not chosen.
                return AcceptanceCriteria.FirstOrDefault(d => d.Key == Model.AcceptanceCriteria);
            }
            set
            {
                Model.AcceptanceCriteria = value.Key;
                this.NotifyPropertyChanged(() => SelectedAcceptanceCriteria);

                // Notify other properties changed dependent on the acceptance spec
                this.NotifyPropertyChanged(() => IsCustomAcceptanceCriteria);
            }
        }


        public bool IsCustomAcceptanceCriteria
        {
            // Computed on every read by scanning AcceptanceCriteria through
            // SelectedAcceptanceCriteria, with no backing field.
            get { return SelectedAcceptanceCriteria.Key == AcceptanceCriteriaTypes.Custom; }
        }

        /// <summary>
        /// The three custom acceptance values are kept in the model whatever criteria is selected.
        /// Switching away from Custom does not clear them.
        /// </summary>
        public ushort CustomAcceptanceNumberOfTests
        {
            // Reads through Model.CustomAcceptanceCriteriaSettings, so that nested object must not
            // be null when a view binds here. The setter does not check IsCustomAcceptanceCriteria
            // and stores any ushort, including 0.
            get { return Model.CustomAcceptanceCriteriaSettings.NumberOfTests; }
            set
            {
                Model.CustomAcceptanceCriteriaSettings.NumberOfTests = value;
                this.NotifyPropertyChanged(() => CustomAcceptanceNumberOfTests);
            }
        }

        public uint CustomAcceptanceTolerance
        {
            // Tolerance is a uint while the other two custom values are ushort, so this field
            // takes a wider range. No range check is applied in this class.
            get { return Model.CustomAcceptanceCriteriaSettings.Tolerance; }
            set
            {
                Model.CustomAcceptanceCriteriaSettings.Tolerance = value;
                this.NotifyPropertyChanged(() => CustomAcceptanceTolerance);
            }
        }

        public ushort CustomAcceptanceTolerancePercentage
        {
            get { return Model.CustomAcceptanceCriteriaSettings.TolerancePercentage; }
            set
            {
                // Stored as given: no bound is applied here, so 150 is accepted just as 15 is.
                Model.CustomAcceptanceCriteriaSettings.TolerancePercentage = value;
                this.NotifyPropertyChanged(() => CustomAcceptanceTolerancePercentage);
            }
        }

        public ICollection<KeyValuePair<NormalValueGraphDisplayType, string>> NormalValueGraphDisplayTypes { get; set; }

        public KeyValuePair<NormalValueGraphDisplayType, string> SelectedNormalValueGraphDisplayType
        {
            get
            {
                return NormalValueGraphDisplayTypes.FirstOrDefault(d => d.Key == Model.NormalValueGraphDisplay);
            }
            set
            {
                Model.NormalValueGraphDisplay = value.Key;
                this.NotifyPropertyChanged(() => SelectedNormalValueGraphDisplayType);
            }
        }


        public ICollection<KeyValuePair<InterpretationSchemeType, string>> InterpretationSchemeTypes { get; set; }

        public KeyValuePair<InterpretationSchemeType, string> SelectedInterpretationSchemeType
        {
            get
            {
                return InterpretationSchemeTypes.FirstOrDefault(d => d.Key == Model.InterpretationSchemeType);
            }
            set
            {
                Model.InterpretationSchemeType = value.Key;
                this.NotifyPropertyChanged(() => SelectedInterpretationSchemeType);
            }
        }

        /// <summary>
        /// The first-test and subsequent-test targets are independent model fields; setting one
        /// neither changes nor notifies the other.
        /// </summary>
        public ushort IncentiveTargetFirstTest
        {
            get { return Model.IncentiveTargetFirstTest; }
            set
            {
                Model.IncentiveTargetFirstTest = value;
                this.NotifyPropertyChanged(() => IncentiveTargetFirstTest);
            }
        }

        public ushort IncentiveTargetSubsequentTests
        {
            get { return Model.IncentiveTargetSubsequentTests; }
            set
            {
                // Stored without comparison to IncentiveTargetFirstTest, so either target may be
                // larger.
                Model.IncentiveTargetSubsequentTests = value;
                this.NotifyPropertyChanged(() => IncentiveTargetSubsequentTests);
            }
        }

        /// <summary>
        /// A plain pass-through. Each flag from here to ShowSixSecondGreenBorder maps to the model
        /// field of the same name and notifies only itself, even when the new value equals the old
        /// one.
        /// </summary>
        public bool AlwaysDisplayFevx
        {
            get { return Model.AlwaysDisplayFevx; }
            set
            {
                Model.AlwaysDisplayFevx = value;
                this.NotifyPropertyChanged(() => AlwaysDisplayFevx);
            }
        }

        public bool ShowBdrColumn
        {
            get { return Model.ShowBdrColumn; }
            set
            {
                Model.ShowBdrColumn = value;
                this.NotifyPropertyChanged(() => ShowBdrColumn);
            }
        }

        public bool ShowPercentileColumn
        {
            get { return Model.ShowPercentileColumn; }
            set
            {
                Model.ShowPercentileColumn = value;
                this.NotifyPropertyChanged(() => ShowPercentileColumn);
            }
        }

        public bool ExpiratoryOnlyMode
        {
            get { return Model.ExpiratoryOnlyMode; }
            set
            {
                Model.ExpiratoryOnlyMode = value;
                this.NotifyPropertyChanged(() => ExpiratoryOnlyMode);
            }
        }

        public bool RecordUnitDetailsInExamNotes
        {
            get { return Model.RecordUnitDetailsInExamNotes; }
            set
            {
                Model.RecordUnitDetailsInExamNotes = value;
                this.NotifyPropertyChanged(() => RecordUnitDetailsInExamNotes);
            }
        }

        public bool PromptBronchoPatient
        {
            get { return Model.PromptBronchoPatient; }
            set
            {
                Model.PromptBronchoPatient = value;
                this.NotifyPropertyChanged(() => PromptBronchoPatient);
            }
        }

        public bool ShowPackYearsPrompt
        {
            get { return Model.ShowPackYearsPrompt; }
            set
            {
                Model.ShowPackYearsPrompt = value;
                this.NotifyPropertyChanged(() => ShowPackYearsPrompt);
            }
        }

        public bool ShowSixSecondGreenBorder
        {
            get { return Model.ShowSixSecondGreenBorder; }
            set
            {
                Model.ShowSixSecondGreenBorder = value;
                this.NotifyPropertyChanged(() => ShowSixSecondGreenBorder);
            }
        }

        /// <summary>
        /// The trend flags live on Model.TrendSettings rather than on the model itself. The
        /// notification is raised by this view model under its own property name, not by
        /// TrendSettings, so a view bound to TrendSettings directly would not hear it.
        /// </summary>
        public bool TrendShowFEV1
        {
            get { return Model.TrendSettings.ShowFEV1; }
            set
            {
                Model.TrendSettings.ShowFEV1 = value;
                this.NotifyPropertyChanged(() => TrendShowFEV1);
            }
        }

        public bool TrendShowFVC
        {
            get { return Model.TrendSettings.ShowFVC; }
            set
            {
                Model.TrendSettings.ShowFVC = value;
                this.NotifyPropertyChanged(() => TrendShowFVC);
            }
        }

        public bool TrendShowPEF
        {
            get { return Model.TrendSettings.ShowPEF; }
            set
            {
                Model.TrendSettings.ShowPEF = value;
                this.NotifyPropertyChanged(() => TrendShowPEF);
            }
        }

        public bool TrendShowRATIO
        {
            get { return Model.TrendSettings.ShowRATIO; }
            set
            {
                Model.TrendSettings.ShowRATIO = value;
                this.NotifyPropertyChanged(() => TrendShowRATIO);
            }
        }

        /// <summary>
        /// Toggled independently of the four parameter flags above; setting it changes no other
        /// trend field.
        /// </summary>
        public bool TrendShowCriteriaMetOnly
        {
            get { return Model.TrendSettings.ShowCriteriaMetOnly; }
            set
            {
                Model.TrendSettings.ShowCriteriaMetOnly = value;
                this.NotifyPropertyChanged(() => TrendShowCriteriaMetOnly);
            }
        }

        public ICollection<KeyValuePair<TrendOptionEnum, string>> TrendDisplayOptions { get; set; }

        public KeyValuePair<TrendOptionEnum, string> SelectedDisplayOption
        {
            get
            {
                // The display option and the stage option are separate fields on TrendSettings;
                // choosing one never changes the other.
                return TrendDisplayOptions.FirstOrDefault(d => d.Key == Model.TrendSettings.DisplayOption);
            }
            set
            {
                Model.TrendSettings.DisplayOption = value.Key;
                this.NotifyPropertyChanged(() => SelectedDisplayOption);
            }
        }

        public ICollection<KeyValuePair<TrendStageOptionEnum, string>> TrendStageDisplayOptions { get; set; }

        public KeyValuePair<TrendStageOptionEnum, string> SelectedStageDisplayOption
        {
            get
            {
                // If StageOption holds a value missing from TrendStageDisplayOptions, this returns
                // the default pair with a null label.
                return TrendStageDisplayOptions.FirstOrDefault(d => d.Key == Model.TrendSettings.StageOption);
            }
            set
            {
                Model.TrendSettings.StageOption = value.Key;
                this.NotifyPropertyChanged(() => SelectedStageDisplayOption);
            }
        }

        public ICollection<KeyValuePair<IncentiveOptionEnum, string>> IncentiveDisplayOption { get; set; }

        /// <summary>
        /// The name differs from both its list, IncentiveDisplayOption, and the model field it
        /// writes, Model.IncentiveSettings.DisplayOption, so bindings must use this name.
        /// </summary>
        public KeyValuePair<IncentiveOptionEnum, string> ChildIncentiveOption
        {
            get
            {
                return IncentiveDisplayOption.FirstOrDefault(d => d.Key == Model.IncentiveSettings.DisplayOption);
            }
            set
            {
                // Model.IncentiveSettings must not be null here or in the getter, since both
                // dereference it.
                Model.IncentiveSettings.DisplayOption = value.Key;
                this.NotifyPropertyChanged(() => ChildIncentiveOption);
            }
        }

        /// <summary>
        /// A double written straight to the model with no rounding or range check; the notification
        /// fires on every set.
        /// </summary>
        public double MvvFactor
        {
            get { return Model.MvvFactor; }
            set
            {
                Model.MvvFactor = value;
                this.NotifyPropertyChanged(() => MvvFactor);
            }
        }
    }
}
