/*
 * Lists examination summaries for a data grid, for one patient when a patient id is given or for
 * all patients when it is null. Loading follows the base class's cycle: BeginPopulatingCollection
 * sets the busy text, then PerformPopulate fetches summaries and adds wrapped view models on the
 * UI dispatcher. A default collection view over the same Collection shows them newest first. Grid
 * selections arrive through SelectionChangedCommand, which fills SelectedItems and clears the
 * single Selected item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpiroConnect.Common.DataServices;
using LorveTor.Common.DateFormatting;
using LorveTor.Wpf.Mvvm;
using LorveTor.Business.Spirometry;
using System.Windows.Threading;
using LorveTor.Wpf.Threading;
using System.Windows.Controls;
using SpiroConnectPcSoftware.ViewModels.General;
using System.ComponentModel;
using System.Windows.Data;
using SpiroConnect;
using SpiroConnect.Properties;
using LorveTor.Common;

namespace SpiroConnectPcSoftware.ViewModels.Examinations
{
    /// <summary>
    /// Provides an Examination Summary Collection View Model.
    /// </summary>
    public class ExaminationAsyncCollectionViewModel: AsyncCollectionViewModelBase<ExaminationSummaryViewModel>
    {
        private readonly ExamService examService;
        /// <summary>
        /// Null means every patient's summaries are loaded; a value limits loading to that patient.
        /// </summary>
        private readonly uint? patientId;
        private readonly DateTimeFormatter dateTimeFormatter;
        private readonly IResourceProvider resourceProvider;
        private List<ExaminationSummaryViewModel> selectedItems;
        private bool isSingleXslFileExport;
        public event EventHandler SelectedItemChanged;
        public event EventHandler SelectedItemsChanged;
        public ICollectionView SortedCollectionView { get; set; }

        public ExaminationAsyncCollectionViewModel(ExamService examService, uint? patientId, DateTimeFormatter dateTimeFormatter, IResourceProvider resourceProvider)
        {
            this.examService = examService;
            this.patientId = patientId;
            this.dateTimeFormatter = dateTimeFormatter;
            this.resourceProvider = resourceProvider;

            // In the designer, three placeholder rows stamped with the current time give the grid
            // something to render.
            if (IsInDesignMode)
            {
                Collection.Add(new ExaminationSummaryViewModel(new SpirometryExaminationSummary { DateTime = DateTime.Now }));
                Collection.Add(new ExaminationSummaryViewModel(new SpirometryExaminationSummary { DateTime = DateTime.Now }));
                Collection.Add(new ExaminationSummaryViewModel(new SpirometryExaminationSummary { DateTime = DateTime.Now }));
            }

            // The view wraps Collection instead of copying it, so items added later by
            // PerformPopulate appear already sorted on the nested Model.DateTime path, newest
            // first.
            SortedCollectionView = CollectionViewSource.GetDefaultView(Collection);
            SortedCollectionView.SortDescriptions.Add(new SortDescription("Model.DateTime", ListSortDirection.Descending));

            SelectionChangedCommand = new RelayCommandWithParameter(o =>
            {
                var nc = o as System.Collections.ObjectModel.ObservableCollection<object>;
                // Clearing first means a null parameter, one that is not an
                // ObservableCollection<object>, or an empty selection all leave SelectedItems
                // null; each assignment raises SelectedItemsChanged.
                SelectedItems = null;
                if (nc != null && nc.Count > 0)
                    SelectedItems = nc.Cast<ExaminationSummaryViewModel>().ToList();
            });
        }

        /// <summary>
        /// Chains with no exam service and a patient id of 0, taking strings from the application's
        /// resource manager.
        /// </summary>
        public ExaminationAsyncCollectionViewModel()
            : this(null, 0u, null, new LocalisedResourceProvider(Resources.ResourceManager))
        { }

        public DataGridSelectionMode SelectionMode { get; set; }
        /// <summary>
        /// Select-all and the patient column are offered only in Extended (multi-row) selection
        /// mode.
        /// </summary>
        public bool AllowSelectAll { get { return SelectionMode == DataGridSelectionMode.Extended; } }
        public bool ShowPatientColumn { get { return SelectionMode == DataGridSelectionMode.Extended; } }

        public bool IsSingleXslFileExport
        {
            get => isSingleXslFileExport;
            set
            {
                isSingleXslFileExport = value;
                NotifyPropertyChanged(nameof(IsSingleXslFileExport));
            }
        }

        /// <summary>
        /// Updates the busy status and calls the base method.
        /// </summary>
        public override void BeginPopulatingCollection()
        {
            // The busy text is set before the base call so it is in place once population starts.
            BusyVm.BusyText = resourceProvider.GetString("CaldemexWaitPrompt");
            base.BeginPopulatingCollection();
        }

        /// <summary>
        /// Populates the collection using the appropriate exam service method.
        /// </summary>
        protected override void PerformPopulate()
        {
            //get the raw summaries
            var summaries = patientId == null ? examService.GetExamSummaries().Cast<SpirometryExaminationSummary>() : examService.GetExamSummariesByPatientId(patientId.Value).Cast<SpirometryExaminationSummary>();


            //store each raw summary into view models
            DispatcherHelper.UIDispatcher.Invoke(() =>
            {
                //store each raw summary into the async collection, constructing a new view model first

                foreach (var summary in summaries)
                    Collection.Add(new ExaminationSummaryViewModel(summary, dateTimeFormatter, resourceProvider));
            });

            // Cast is deferred, so the summaries are cast as they are enumerated inside the
            // dispatcher call; Invoke blocks until every item is added on the UI thread, and only
            // then does the base finish population.
            base.PerformPopulate();
        }

        public RelayCommandWithParameter SelectionChangedCommand { get; protected set; }



        public virtual List<ExaminationSummaryViewModel> SelectedItems
        {
            get
            {
                return selectedItems;
            }
            set
            {
                // A new list replaces any single Selected item before listeners are notified.
                Selected = null;
                selectedItems = value;
                NotifyPropertyChanged("SelectedItems");
                if (SelectedItemsChanged != null)
                    SelectedItemsChanged(this, new EventArgs());
            }
        }

        public override bool HasSelectedItem
        {
            get
            {
                // A selection counts when the base reports a single selected item or the list
                // holds at least one row; a null or empty list alone gives false.
                return base.HasSelectedItem || (SelectedItems != null && SelectedItems.Count > 0);
            }
        }
    }
}
