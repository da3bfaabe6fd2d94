/*
 * Turns the tests of one examination into an ordered, selectable list of test view models and
 * keeps each one's display measurements up to date. PerformPopulate runs on the UI dispatcher. It
 * empties exam.Tests, then re-adds tests stage by stage, so the examination model and Collection
 * stay in the same order. After each stage is added, the stage's measurements are recomputed from
 * the examination's best-test values. The add and remove methods also change both lists together,
 * so exam.Tests and Collection hold the same tests. Selection is tracked by position in
 * Collection, which lets RefreshView rebuild the list and then restore the selected row.
 */
using LorveTor.Business;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Common.DateFormatting;
using LorveTor.Wpf.Mvvm;
using LorveTor.Wpf.Threading;
using SpiroConnect.Common.Settings;
using SpiroConnect.Results;
using SpiroConnectPcSoftware.ViewModels.General;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using LorveTor.Business.Spirometry.NormalValues;
using SpiroConnect.Common.DataServices;
using LorveTor.Common;
using LorveTor.Common.Logging;
// ReSharper disable ExpressionIsAlwaysNull

namespace SpiroConnectPcSoftware.ViewModels.Tests
{
    using LorveTor.Business.Spirometry.Display;
    using System.Windows;
    using Business = LorveTor.Business;


    /// <summary>
    /// List view model for the tests of one examination, built on the generic asynchronous
    /// collection base with TestViewModel items.
    /// </summary>
    public class TestAsyncCollectionViewModel : AsyncCollectionViewModelBase<TestViewModel>
    {
        /// <summary>
        /// Examination whose Tests list is both the source for populating and the list rebuilt by
        /// it; best-test calculators also read it to derive comparison values.
        /// </summary>
        private readonly IExamination exam;
        private readonly DateTimeFormatter dateTimeFormatter;
         private readonly IDisplayMeasurementCompiler displayMeasurementCompiler;
        /// <summary>
        /// Passed only to forced-test view models; relaxed tests have no predicted-graph setting.
        /// </summary>
        private readonly NormalValueGraphDisplayType predictedGraphDisplay;
        private readonly IResourceProvider resourceProvider;
        /// <summary>
        /// Supplies the forced best criteria, both for filtering the individual-best test and for
        /// the forced best calculator, and is handed on to every test view model.
        /// </summary>
        private readonly SpiroConnectSettings settings;
        private readonly ExamService _examService;

         public INormalValueSet NormalValueSet { get; set; }
        /// <summary>
        /// Default view of Collection; WPF shares one default view per collection, so sorting or
        /// filtering set here applies to every binding that uses Collection without its own view.
        /// </summary>
        public ICollectionView SortedCollectionView { get; set; }

        public TestAsyncCollectionViewModel(IExamination exam, DateTimeFormatter dateTimeFormatter, DisplayMeasurementCompiler displayMeasurementCompiler, INormalValueSet normalValueSet, NormalValueGraphDisplayType predictedGraphDisplay, SpiroConnectSettings settings, IResourceProvider resourceProvider = null, ExamService examService = null)
        {
            NormalValueSet = normalValueSet;
            this.exam = exam;
            this.dateTimeFormatter = dateTimeFormatter;
            this.displayMeasurementCompiler = displayMeasurementCompiler;
            this.predictedGraphDisplay = predictedGraphDisplay;
            this.resourceProvider = resourceProvider;
            this.settings = settings;
            _examService = examService;
            // Taken once here, so it stays tied to this Collection instance, which is cleared and
            // refilled rather than replaced.
            SortedCollectionView = CollectionViewSource.GetDefaultView(Collection);
            
        }

        /// <summary>
        /// Builds over a new, empty Examination and leaves the formatter, compiler, normal-value
        /// set and settings null, with the graph display type at its default.
        /// </summary>
        public TestAsyncCollectionViewModel()
            : this(new Examination(), null, null, null, default, null)
        {
            
        }

        /// <summary>
        /// Sets the busy text from the "RetrievingTestList" resource before handing over to the
        /// base population logic.
        /// </summary>
        public override void BeginPopulatingCollection()
        {
            BusyVm.BusyText = resourceProvider.GetString("RetrievingTestList");
            base.BeginPopulatingCollection();
        }

        protected override void PerformPopulate()
        {
            // Invoke blocks the calling thread until the rebuild has finished on the UI thread,
            // because Collection and exam.Tests are changed here and Collection is bound to the
            // view.
            DispatcherHelper.UIDispatcher.Invoke(() =>
                {
                    foreach (var test in exam.Tests)
	                {
		                 // Copies the examination-level ATS 2019 flag onto every test before any
		                 // view model is built from it.
		                 test.IsAts2019 = exam.isAts2019;
	                }
                    
                    //Take a copy and clear the original. This will ensure that only one collection operation takes place.
                    var copyTests = new List<ITest>(exam.Tests);
                    // From here on, exam.Tests regains a test only through AddTest, so its final
                    // order is the order in which the loops below add tests.
                    exam.Tests.Clear();

                    // Only stages 0, 1 and 2 are visited, in that order. For example, tests
                    // [forced stage 0 A, relaxed stage 0 B, forced stage 1 C] end up as [B, A, C]
                    // in both exam.Tests and Collection.
                    for (ushort stage = 0; stage < 3; stage++)
                    {
                        foreach (ITest test in copyTests)
                        {
                            //add relaxed test
                            if ((test.Stage == stage) && (test.Type == TestType.RelaxedSpirometry))
                            {
                                // Within a stage, relaxed tests are added before forced ones.
                                AddTest(test, copyTests);
                            }
                        }

                        foreach (ITest test in copyTests)
                        {
                            //add forced test
                            if ((test.Stage == stage) && (test.Type == TestType.ForcedSpirometry))
                            {
                                // The composite individual-best test is kept only while the
                                // forced best criteria setting is IndividualBest. Otherwise it
                                // is left out of the list.
                                if ((test.IsBest != BestCriteria.IndividualBest) || (settings.SpirometrySettings.ForcedBestCriteria == Business.Spirometry.Best.ForcedBestCriteria.IndividualBest))
                                {
                                    AddTest(test, copyTests);
                                }
                            }
                        }

                        // The view models added above carry only measurements compiled against
                        // empty placeholder tests. By now the stage's tests are back in
                        // exam.Tests, so the recalculation can find the real best values. Stage 0
                        // is finished first, so later stages can compare against it as the
                        // pre-best.
                        RecalculateDisplayMeasurementsForStage(stage);
                    }

                    // Selects the first test after a rebuild; an empty examination leaves the
                    // selection untouched.
                    if (Collection.Count > 0)
                    {
                        Selected = Collection[0];
                    }
                });

            // Called after the synchronous UI work, so the base runs its own completion steps with
            // Collection already filled.
            base.PerformPopulate();
        }

        /// <summary>
        /// Removes the test from both the view list and the examination model so the two stay
        /// matched, then raises a change for "Model".
        /// </summary>
        public void RemoveTest(TestViewModel testVm)
        {
            Collection.Remove(testVm);
            exam.Tests.Remove(testVm.Model);
            NotifyPropertyChanged("Model");
        }

        /// <summary>
        /// Saves the selected row's index and rebuilds the list. If the rebuilt list is shorter
        /// than that index, the selection stays as PerformPopulate left it, which is the first
        /// test.
        /// </summary>
        public void RefreshView()
        {
            var reference = GetSelectedReference();
            Collection.Clear();
            PerformPopulate();
            SelectReference(reference);
            NotifyPropertyChanged("Model");
        }

        /// <summary>
        /// Hidden keeps the element's layout space, unlike Collapsed, so the layout doesn't shift
        /// when the examination is not ATS 2019.
        /// </summary>
        public Visibility Ats2019Visibility
        {
            get
            {
                if (exam.isAts2019)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Used only while populating. The measurements compiled here use new, empty comparison
        /// tests and a null post-best test, and are replaced when
        /// RecalculateDisplayMeasurementsForStage runs for the stage.
        /// </summary>
        private TestViewModel AddTest(ITest test, List<ITest> collection)
        {
            TestViewModel testViewModel = null;

            if (test is Business.Spirometry.SpirometryForcedTest)
            {
                //Populate tests

                var forcedPreBestTest = new Business.Spirometry.SpirometryForcedTest();
                var forcedBestTest = new Business.Spirometry.SpirometryForcedTest();
                var forcedVarCompareTest = new Business.Spirometry.SpirometryForcedTest();

                var relaxedPreBestTest = new Business.Spirometry.SpirometryRelaxedTest();
                var relaxedBestTest = new Business.Spirometry.SpirometryRelaxedTest();

                //Calculate display measurements

                var displayMeasurements = displayMeasurementCompiler.Compile(test as Business.Spirometry.SpirometryForcedTest,
                                                                            forcedPreBestTest,
                                                                            null,
                                                                            forcedVarCompareTest,
                                                       
                                                                            relaxedPreBestTest,
                                                                            relaxedBestTest,
                                                                            exam.Patient);

                // Reads exam.Patient.Age, so the examination needs a patient before any forced
                // test is added.
                testViewModel = new ForcedSpirometryTestViewModel(test, predictedGraphDisplay, dateTimeFormatter, resourceProvider, settings, exam.Patient.Age) { DisplayMeasurementCollection = new System.Collections.ObjectModel.ObservableCollection<DisplayMeasurement>(displayMeasurements) };
            }
            else if (test is Business.Spirometry.SpirometryRelaxedTest)
            {
                //Populate tests

                var relaxedPreBestTest = new Business.Spirometry.SpirometryRelaxedTest();
                var relaxedBestTest = new Business.Spirometry.SpirometryRelaxedTest();
                var relaxedVarCompareTest = new Business.Spirometry.SpirometryRelaxedTest();

                //Calculate display measurements

                var displayMeasurements = displayMeasurementCompiler.Compile(test as Business.Spirometry.SpirometryRelaxedTest,
                                                                             relaxedPreBestTest,
                                                                             null,
                                                                             relaxedVarCompareTest,
                                                                             exam.Patient);

                testViewModel = new RelaxedSpirometryTestViewModel(test, dateTimeFormatter, resourceProvider, settings) { DisplayMeasurementCollection = new System.Collections.ObjectModel.ObservableCollection<DisplayMeasurement>(displayMeasurements) };
            }

            // A test that is neither forced nor relaxed leaves testViewModel null, and this line
            // then throws a NullReferenceException.
            exam.Tests.Add(testViewModel.Model);
            Collection.Add(testViewModel);


             return testViewModel;
        }

        /// <summary>
        /// Adds one new test to the end of both lists. Its measurements are computed before it is
        /// added to exam.Tests, so the best calculator sees only the tests already in the
        /// examination.
        /// </summary>
        public TestViewModel AddTest(ITest test)
        {
            TestViewModel testViewModel = null;

            if (test is Business.Spirometry.SpirometryForcedTest)
            {
                testViewModel = new ForcedSpirometryTestViewModel(test, predictedGraphDisplay, dateTimeFormatter, resourceProvider, settings, exam.Patient.Age) { DisplayMeasurementCollection = new System.Collections.ObjectModel.ObservableCollection<DisplayMeasurement>(CalculateDisplayMeasurementsForForcedTest(test as Business.Spirometry.SpirometryForcedTest)) };
            }
            else if (test is Business.Spirometry.SpirometryRelaxedTest)
            {
                testViewModel = new RelaxedSpirometryTestViewModel(test, dateTimeFormatter, resourceProvider, settings) { DisplayMeasurementCollection = new System.Collections.ObjectModel.ObservableCollection<DisplayMeasurement>(CalculateDisplayMeasurementsForRelaxedTest(test as Business.Spirometry.SpirometryRelaxedTest)) };
            }

            // Same as the private overload: any other test type leaves testViewModel null and this
            // throws.
            exam.Tests.Add(testViewModel.Model);
            Collection.Add(testViewModel);

            return testViewModel;
        }

        /// <summary>
        /// Replaces the measurement collection of every forced and relaxed test in the given stage.
        /// The new collection object raises the property change that refreshes the bindings.
        /// </summary>
        public void RecalculateDisplayMeasurementsForStage(ushort stage)
        {
            foreach (var testVm in Collection.Where(o => (o.Model.Stage == stage && o.Model.Type == TestType.ForcedSpirometry)))
            {
                testVm.DisplayMeasurementCollection = new System.Collections.ObjectModel.ObservableCollection<DisplayMeasurement>(CalculateDisplayMeasurementsForForcedTest(testVm.Model as Business.Spirometry.SpirometryForcedTest));
            }

            foreach (var testVm in Collection.Where(o => (o.Model.Stage == stage && o.Model.Type == TestType.RelaxedSpirometry)))
            {
                testVm.DisplayMeasurementCollection = new System.Collections.ObjectModel.ObservableCollection<DisplayMeasurement>(CalculateDisplayMeasurementsForRelaxedTest(testVm.Model as Business.Spirometry.SpirometryRelaxedTest));
            }
        }
        
        /// <summary>
        /// Performs the same stage recalculation as RecalculateDisplayMeasurementsForStage.
        /// </summary>
        public void RecalculateDisplayMeasurementsForStageLiveTesting(ushort stage)
        {
            foreach (var testVm in Collection.Where(o => (o.Model.Stage == stage && o.Model.Type == TestType.ForcedSpirometry)))
            {
                testVm.DisplayMeasurementCollection = new System.Collections.ObjectModel.ObservableCollection<DisplayMeasurement>(CalculateDisplayMeasurementsForForcedTest(testVm.Model as Business.Spirometry.SpirometryForcedTest));
            }

            foreach (var testVm in Collection.Where(o => (o.Model.Stage == stage && o.Model.Type == TestType.RelaxedSpirometry)))
            {
                testVm.DisplayMeasurementCollection = new System.Collections.ObjectModel.ObservableCollection<DisplayMeasurement>(CalculateDisplayMeasurementsForRelaxedTest(testVm.Model as Business.Spirometry.SpirometryRelaxedTest));
            }
            
        }

        /// <summary>
        /// Compares a relaxed test with the stage 0 best (pre), the best of its own stage (post)
        /// and a variability-comparison test chosen by stage and test time.
        /// </summary>
        private IEnumerable<DisplayMeasurement> CalculateDisplayMeasurementsForRelaxedTest(Business.Spirometry.SpirometryRelaxedTest test)
        {
            // Relaxed bests always use UserBest criteria, whatever the configured forced criteria
            // are.
            var testCalc = new ForcedBestTestCalculator(exam, Business.Spirometry.Best.ForcedBestCriteria.UserBest);
            return displayMeasurementCompiler.Compile(test,
                                   testCalc.GetBestTest(0, TestType.RelaxedSpirometry) as Business.Spirometry.SpirometryRelaxedTest,
                                   testCalc.GetBestTest(test.Stage, TestType.RelaxedSpirometry) as Business.Spirometry.SpirometryRelaxedTest,
                                   testCalc.GetVarCompareValues(test.Stage, TestType.RelaxedSpirometry, test.DateTime) as Business.Spirometry.SpirometryRelaxedTest,
                                   exam.Patient);
        }

        /// <summary>
        /// Compares a forced test with the forced and relaxed bests of stage 0 and of the test's
        /// own stage, plus a variability-comparison test. The configured forced best criteria
        /// decide how the forced bests are picked.
        /// </summary>
        private IEnumerable<DisplayMeasurement> CalculateDisplayMeasurementsForForcedTest(Business.Spirometry.SpirometryForcedTest test)
        {
            var testCalc = new ForcedBestTestCalculator(exam, settings.SpirometrySettings.ForcedBestCriteria);
            // Forced bests come from GetIndBestValues, relaxed bests from GetBestTest.
            var forcedPreBestTest = testCalc.GetIndBestValues(0, TestType.ForcedSpirometry) as Business.Spirometry.SpirometryForcedTest;
            var relaxedPreBestTest = testCalc.GetBestTest(0, TestType.RelaxedSpirometry) as Business.Spirometry.SpirometryRelaxedTest;

            var forcedPostBestTest = testCalc.GetIndBestValues(test.Stage, TestType.ForcedSpirometry) as Business.Spirometry.SpirometryForcedTest;
            // The test's own DateTime is passed so the comparison can be chosen relative to this
            // test within its stage.
            var forcedVarCompareTest = testCalc.GetVarCompareValues(test.Stage, TestType.ForcedSpirometry, test.DateTime) as Business.Spirometry.SpirometryForcedTest;

            var relaxedPostBestTest = testCalc.GetBestTest(test.Stage, TestType.RelaxedSpirometry) as Business.Spirometry.SpirometryRelaxedTest;

            return displayMeasurementCompiler.Compile(test, forcedPreBestTest, forcedPostBestTest, forcedVarCompareTest, relaxedPreBestTest, relaxedPostBestTest, exam.Patient);
        }

        /// <summary>
        /// Selects the last test, or clears the selection when the list is empty; the clamp to 0
        /// only matters in that empty case, which sets null anyway.
        /// </summary>
        public void SelectLast()
        {
            var reference = Collection.Count - 1;
            if (reference < 0)
            {
                reference = 0;
            }
            if (Collection.Count > 0)
            {
                Selected = Collection[reference];
            }
            else
            {
                Selected = null;
            }
        }
        /// <summary>
        /// An index outside the list leaves the selection unchanged, but "Selected" is notified
        /// either way.
        /// </summary>
        public void SelectReference(int reference)
        {
            if (reference >= 0 && reference < Collection.Count)
            {
                Selected = Collection[reference];
            }
            NotifyPropertyChanged("Selected");
        }

        /// <summary>
        /// Returns the selected row's position. If nothing matches, for example Selected is null
        /// with three rows, it returns 3, which SelectReference ignores as out of range.
        /// </summary>
        public int GetSelectedReference()
        {
            var reference = 0;
            foreach (var vm in Collection)
            {
                if (Selected == vm)
                {
                    break;
                }
                reference++;
            }
            return reference;
        }
    }
}
