/*
 * Builds a spirometry trend chart for one patient. SetPatient loads the patient's examinations and
 * forced tests, keeps only tests with non-zero FEV1 and FVC, sets their quality flags and drops
 * examinations left without tests. AddTrendWaveforms then goes through the sorted exam array and
 * compiles reproducibility criteria for each exam. For each stage that passes the quality and
 * stage filters, it takes the best test and plots FVC, FEV1, FEV1/FVC and PEF as absolute values,
 * percent predicted or z-scores. PlotValue and CheckY widen the shared minY/maxY range as points
 * are added, and the Y axis is set from that range after every exam is drawn. The option
 * properties copy each change into the optional temporary settings and redraw, and AddExamToTrend
 * appends one more exam to the collection that SetPatient filled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Business.Spirometry.Quality;
using LorveTor.Business.Spirometry.Quality.Ats;
using LorveTor.Business.Spirometry.Reproducibility;
using LorveTor.Business.Spirometry.Settings;
using LorveTor.Business.Spirometry.TestAcceptibility;
using LorveTor.Business.Spirometry.Trend;
using LorveTor.Common.Logging;
using LorveTor.Common.Patterns;
using LorveTor.Wpf;
using LorveTor.Wpf.Mvvm;
using SpiroConnect;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.DataServices;
using SpiroConnect.Common.Settings;
using SpiroConnect.DataAccess.SqLite;
using IResourceProvider = LorveTor.Common.IResourceProvider;

namespace SpiroConnectPcSoftware.ViewModels.Trend
   {
   public class TrendViewModel : ViewModelBase
      {
      /// <summary>
      /// Supplies flow units, quality bitfield, acceptance and best-test criteria, default trend
      /// options and the database path.
      /// </summary>
      readonly SpiroConnectSettings     settings;
      /// <summary>
      /// The graph control that receives every waveform, axis range, title and warning built here.
      /// </summary>
      private TrendGraphControl         trendGraph1;
      /// <summary>
      /// May be null at construction, in which case SetPatient builds one over the SQLite database.
      /// </summary>
      private ExamService      examServ;
      private readonly IResourceProvider rp;
      private uint                      patID;
      /// <summary>
      /// When non-null, the initial options are read from it and every later option change is
      /// written back into it, so it follows the current view rather than the saved settings.
      /// </summary>
      public  TrendSettings             tempTrendSettings;
      /// <summary>
      /// Cleared at the start of SetPatient and set again only when SetPatient reaches its end
      /// without an exception.
      /// </summary>
      public  bool                      SetPatientComplete;
      /// <summary>
      /// Reference set and ethnicity used to build predicted values for every exam plotted.
      /// </summary>
      private NormalValueSetType        trendNormalValSet;
      private EthnicOrigin              trendEthnicity;

      /// <summary>
      /// The options are loaded before SetPatient so the first drawing already uses them. ShowFEV1,
      /// ShowFVC, ShowPEF, ShowFEV1FVC and QualityMetOnly go through their setters, which redraw
      /// only when the value differs from the field default. That early redraw finds no exams yet
      /// and only sets the Y axis and titles for the current option.
      /// </summary>
      public TrendViewModel( ITest test, IResourceProvider resourceProvider, SpiroConnectSettings settings, uint patientID, ExamService examService, NormalValueSetType TrendNormalValSet, EthnicOrigin TrendEthnicity, TrendSettings temporaryTrendSettings = null )
         {
         Singleton<ILogger>.Instance.Log( "TrendViewModel Constructor" );
         this.settings     = settings;
         rp                = resourceProvider;
         examServ          = examService;
         patID             = patientID;
         trendNormalValSet = TrendNormalValSet;
         trendEthnicity    = TrendEthnicity;
         tempTrendSettings = temporaryTrendSettings;
         string title;
         // The value-axis title depends on the display flow unit; the same choice is repeated in
         // AddTrendWaveforms for absolute values.
         if ( settings.DisplaySettings.FlowUnits == FlowUnit.Lps )
            title = rp.GetString( "TrendAxisXLabel" );
         else
            title = rp.GetString( "TrendAxisXLabel_LPM" );
         SetPatientComplete = false;
         // The field is always null in a new instance, so each view model creates exactly one
         // graph control here.
         if ( trendGraph1 == null )
            {
            trendGraph1 = new TrendGraphControl( settings, rp )
                          {
                             TitleY     = title,
                             TitleX     = rp.GetString( "TrendAxisYLabel" ),
                             graphTitle = ""
                          };
            }

         if ( tempTrendSettings != null )
            {
            // trendOption and stageSetting are assigned to fields directly, so they trigger no
            // redraw, unlike the properties set beside them.
            trendOption = tempTrendSettings.DisplayOption;
            ShowFEV1    = tempTrendSettings.ShowFEV1;
            ShowFVC     = tempTrendSettings.ShowFVC;
            ShowPEF     = tempTrendSettings.ShowPEF;
            ShowFEV1FVC = tempTrendSettings.ShowRATIO;
            QualityMetOnly = tempTrendSettings.ShowCriteriaMetOnly;
            stageSetting = tempTrendSettings.StageOption;
            }
         else
            {
            trendOption    = settings.SpirometrySettings.TrendSettings.DisplayOption;
            ShowFEV1       = settings.SpirometrySettings.TrendSettings.ShowFEV1;
            ShowFVC        = settings.SpirometrySettings.TrendSettings.ShowFVC;
            ShowPEF        = settings.SpirometrySettings.TrendSettings.ShowPEF;
            ShowFEV1FVC    = settings.SpirometrySettings.TrendSettings.ShowRATIO;
            QualityMetOnly = settings.SpirometrySettings.TrendSettings.ShowCriteriaMetOnly;
            stageSetting   = settings.SpirometrySettings.TrendSettings.StageOption;
            }

         // Choices offered for the stage filter; ShowStage looks up the entry matching
         // stageSetting in this collection.
         showStage = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<TrendStageOptionEnum, string>>
         {
            new KeyValuePair<TrendStageOptionEnum, string>( TrendStageOptionEnum.AllStages,       rp.GetString( "TrendAllStages" ) ),
            new KeyValuePair<TrendStageOptionEnum, string>( TrendStageOptionEnum.BaseOnly,  rp.GetString( "TrendBaseOnly" ) ),
            new KeyValuePair<TrendStageOptionEnum, string>( TrendStageOptionEnum.PostOnly,  rp.GetString( "TrendPostOnly" ) )
         };

         // Loads the patient's data and draws the first trend.
         SetPatient( patientID );

         // Subscribed after the first drawing; from then on every repaint of the graph calls the
         // z-score background handler.
         trendGraph1.DrawBackgroundOverlay += TrendGraph_OnDrawBackgroundOverlay;

         Singleton<ILogger>.Instance.Log( "TrendViewModel Constructor exit" );
         }

      /// <summary>
      /// Setting true turns the graph colour white; AddTrendWaveforms and the overlay read this
      /// flag to switch to black lines with distinct dash styles and grey fills. Setting false
      /// leaves the graph colour unchanged.
      /// </summary>
      public bool          RenderGreyScale
         {
         get { return renderGreyScale; }
         set
            {
            renderGreyScale = value;
            if ( value )
               trendGraph1.GraphColor = Color.White;
            }
         }

      public TrendGraphControl TrendGraph
         {
         get { return trendGraph1; }
         }

      /// <summary>
      /// Orders newer exams first. It never returns 0, so two exams with equal dates give 1
      /// regardless of argument order.
      /// </summary>
      private int CompareExamDate( SpirometryExamination exam1, SpirometryExamination exam2 )
         {
         if ( exam1.DateTime > exam2.DateTime )
            return -1;
         return 1;
         }

      /// <summary>
      /// Sets the graph to show data for the patient specified by <paramref name="patientID"/>.
      /// </summary>
      /// <param name="patientID">The ID of the patient to show data for.</param>
      public void SetPatient( uint patientID )
         {
         Singleton<ILogger>.Instance.Log( "TrendViewModel SetPatient enter" );
         Singleton<ILogger>.Instance.Log( "Trend NVS; ETH: " + trendNormalValSet.ToString() + "; " + trendEthnicity.ToString() );
         SetPatientComplete = false;
         // Start values chosen so the first kept test replaces both: every real date is earlier
         // than one year from now and later than 150 years ago.
         DateTime firstPrintDate = DateTime.Now.AddYears( 1 );
         DateTime lastPrintDate = DateTime.Now.AddYears( -150 );
         trendGraph1.SetInitialDisplay();

         // Without an injected service, repositories are built over the database at
         // LastDatabasePath.
         if ( examServ == null )
            {
            var db      = new SqLiteDatabaseFactory( settings.GeneralSettings.LastDatabasePath,
                                                     rp );
            examServ    = new ExamService( db.CreateExaminationRepository(),
                                           db.CreateForcedTestRepository(),
                                           null,
                                           new List<IExamination>() );
            }

         // The filtering below removes exams from this same collection, and AddExamToTrend later
         // adds to it.
         Exams = (ICollection<IExamination>)examServ.ExaminationRepository.GetByPatientId( patientID );
         IList<ITest> tests;
         // After the loop this holds the stage of the last test kept, over all exams, not the
         // largest stage seen.
         int max_stage = 0;
         var qualityChecker = new ExamQualityTypeChecker();
         var compiler = new ExaminationTestAcceptibilityCriteriaCompiler();
         foreach ( var exam in Exams )
            {
            tests = (IList<ITest>)examServ.ForcedTestRepository.GetByExamId( exam.Id );
            qualityChecker.Check( tests );
            // Tests are sorted by time so they are appended to exam.Tests chronologically and
            // max_stage ends on the latest kept test of the exam.
            if ( tests.Count > 1 )
               tests = tests.OrderBy( t => t.DateTime ).ToList();
            for ( int testIndex = 0; testIndex < tests.Count; testIndex++ )
               {
               bool found = true;
               var foundTest = (SpirometryForcedTest)tests.ElementAt( testIndex );
               // A test whose FEV1 or FVC is zero, or whose measurement lookup throws, is left out
               // of the trend and out of the date range.
               try
                  {
                  if ( foundTest.GetMeasurement( SpirometryParameter.Fev1 ).Value == 0 )
                     found = false;
                  if ( foundTest.GetMeasurement( SpirometryParameter.Fvc ).Value == 0 )
                     found = false;
                  }
               catch
                  {
                  found = false;
                  }
               if ( found )
                  {
                  // CompareTo below 1 means the test date is earlier than or equal to the current
                  // first date, so ties also update it harmlessly.
                  if ( foundTest.DateTime.CompareTo( firstPrintDate ) < 1 )
                     firstPrintDate = foundTest.DateTime;
                  if ( lastPrintDate.CompareTo( foundTest.DateTime ) < 1 )
                     lastPrintDate = foundTest.DateTime;

                  exam.Tests.Add( tests.ElementAt( testIndex ) );
                  max_stage = tests.ElementAt( testIndex ).Stage;
                  }
               }

            // Acceptability criteria are compiled per exam using the patient's age, after its kept
            // tests have been attached.
            compiler.Compile( (SpirometryExamination)exam, (uint)exam.Patient.Age );
            // ATS quality is computed for every fetched test of the exam, including those excluded
            // above.
            var calc = new AtsQualityCalculator( exam.Patient, AtsQualityFlags.GoodBlow, settings.SpirometrySettings.GetQualityBitfield() );
            foreach ( SpirometryForcedTest test in tests )
               {
               test.AtsQuality = (AtsQualityFlags)calc.Calculate( test );
               }
            }

         // filter exams based on test count
         for( int index = 0; index < Exams.Count; index++ )
            {
            // After a removal the same index holds the next exam, so index is stepped back to
            // check it.
            var exam = Exams.ElementAt( index );
            if ( exam.Tests.Count == 0 )
               {
               Exams.Remove( exam );
               index--;
               }
            }
         // A trend is drawn for two or more exams, or for a single exam whose last kept test has a
         // non-zero stage. Otherwise only the warning is shown.
         if ( Exams.Count >= 2 || max_stage > 0)
            {
            // Ascending by date, so exams[0] is the oldest exam.
            exams = Exams.OrderBy( o => o.DateTime ).ToArray();
            IExamination b1Exam = null;
            IExamination plot1Exam = null;
            int i;
            // The first iteration always takes exams[0] and breaks, leaving i at 0.
            for ( i = 0; i < exams.Length; i++ ) // B1 exam
               {
               if ( b1Exam == null )
                  {
                  b1Exam = exams[ i ];
                  break;
                  }
               }

            if ( b1Exam != null )
               {
               // Takes the newest exam when there are at least two; with one exam the loop body
               // never runs.
               for ( int r = exams.Length - 1; r > i; r-- ) // Plot1 exam
                  {
                  if ( plot1Exam == null )
                     {
                     plot1Exam = exams[ r ];
                     break;
                     }
                  }
               }

            // With a single exam the same exam serves as both ends.
            if( plot1Exam == null && b1Exam != null )
               {
               plot1Exam = b1Exam;
               }
               // Index and argument errors from setting the range or drawing are swallowed, so the
               // graph below still receives its dates and exam arrays.
               if ( plot1Exam != null && b1Exam != null  )
               {
                  try
                  {
                     trendGraph1.SetXRange( firstPrintDate, lastPrintDate );
                     trendGraph1.WarningMessage = null;
                     AddTrendWaveforms();
                  }
                  catch ( IndexOutOfRangeException )
                  {
                  }
                  catch ( ArgumentException )
                  {
                  }
               }

               // The graph gets both the sorted array and the live collection, together with the
               // date span of all kept tests.
               trendGraph1.Invalidate();
               trendGraph1.firstPrintDate         = firstPrintDate;
               trendGraph1.lastPrintDate          = lastPrintDate;
               trendGraph1.exams = exams;
               trendGraph1.Exams = Exams;
         
            }
         else
            {
            // Without kept tests the start values remain (one year ahead and 150 years back), so
            // the start is moved to one day before the end to keep the range ordered.
            if ( firstPrintDate > lastPrintDate )
               firstPrintDate = lastPrintDate.AddDays( -1d );
            trendGraph1.firstPrintDate = firstPrintDate;
            trendGraph1.lastPrintDate = lastPrintDate;
            trendGraph1.WarningMessage = rp.GetString( "InsufficientExamsForTrend" );
            }
         // Reached only when no exception escaped the loading above.
         SetPatientComplete = true;
         Singleton<ILogger>.Instance.Log( "TrendViewModel SetPatient exit" );
         }

      /// <summary>
      /// Adds one exam to the trend already loaded by SetPatient, which must have filled Exams
      /// first. A copy of the exam header receives only tests with non-zero FEV1 and FVC, so the
      /// caller's exam keeps its own test list.
      /// </summary>
      public void AddExamToTrend( IExamination exam )
         {
         bool examValid      = false;
         // Same start values as in SetPatient; here only lastPrintDate is taken from the new
         // exam's tests.
         DateTime firstPrintDate = DateTime.Now.AddYears(1);
         DateTime lastPrintDate = DateTime.Now.AddYears( -150 );
         var cutExam = new SpirometryExamination { DateTime = exam.DateTime, ExamNotes = exam.ExamNotes, Id = exam.Id, Patient = exam.Patient, PatientId = exam.PatientId };
         var tests = (IList<ITest>)examServ.ForcedTestRepository.GetByExamId( exam.Id );
         // ATS quality is set on every fetched test before filtering, unlike SetPatient, which
         // sets it after collecting.
         var calc = new AtsQualityCalculator( exam.Patient, AtsQualityFlags.GoodBlow, settings.SpirometrySettings.GetQualityBitfield() );
         foreach ( SpirometryForcedTest test in tests )
            {
            test.AtsQuality = (AtsQualityFlags)calc.Calculate( test );
            }

         for ( int testIndex = 0; testIndex < tests.Count; testIndex++ )
            {
            bool found = true;
            var foundTest = (SpirometryForcedTest)tests.ElementAt( testIndex );
            try
               {
               if( foundTest.GetMeasurement( SpirometryParameter.Fev1 ).Value == 0 )
                  found = false;
               if ( foundTest.GetMeasurement( SpirometryParameter.Fvc ).Value == 0 )
                  found = false;
               }
            catch
               {
               found = false;
               }
            if( found )
               {
               // Only the latest kept test date of the new exam is tracked; the start of the range
               // comes from the oldest exam below.
               if ( lastPrintDate.CompareTo( foundTest.DateTime ) < 1 )
                  lastPrintDate = foundTest.DateTime;

               cutExam.Tests.Add( tests.ElementAt( testIndex ) );
               examValid = true;
               }
            }
         // An exam with no kept test is ignored entirely and the graph is left untouched.
         if ( examValid )
            {
            Exams.Add( cutExam );

            // Always true after the Add above.
            if ( Exams.Count >= 1 )
               {
               // Descending here, so exams[0] is the newest exam and the last element the oldest,
               // the reverse of SetPatient's order.
               exams = Exams.OrderByDescending( o => o.DateTime ).ToArray();
               IExamination b1Exam     = null;
               IExamination plot1Exam  = null;
               int          i;
               for ( i = 0; i < exams.Length; i++ ) // B1 exam
                  {
                  if ( b1Exam == null )
                     {
                     b1Exam = exams[ i ];
                     break;
                     }
                  }

               if ( b1Exam != null )
                  {
                  // With two or more exams the oldest exam supplies the start of the X range.
                  for ( int r = exams.Length-1; r > i; r-- ) // Plot1 exam
                     {
                     if ( plot1Exam == null )
                        {
                        plot1Exam = exams[ r ];
                        firstPrintDate = plot1Exam.DateTime;
                        break;
                        }
                     }
                  }

               // With only one exam plot1Exam stays null, so this block is skipped and no
               // waveforms are redrawn.
               if( plot1Exam != null && b1Exam != null  )
                  {
                  try
                     {
                     trendGraph1.SetXRange( firstPrintDate, lastPrintDate );
                     // Marks the added exam as selected on the graph before the waveforms are
                     // rebuilt.
                     trendGraph1.SelectedExamId = exam.Id;
                     AddTrendWaveforms();
                     trendGraph1.WarningMessage = null;
                     }
                  catch ( IndexOutOfRangeException )
                     {
                     }
                  catch ( ArgumentException )
                     {
                     }
               }

               trendGraph1.Invalidate();
               
               // When no oldest exam was found, firstPrintDate is still one year ahead; it becomes
               // one hour before the new exam's last test, e.g. a test at 10:30 gives a range from
               // 9:30 to 10:30.
               if ( firstPrintDate > lastPrintDate )
                  firstPrintDate = lastPrintDate.AddHours( -1 );
               trendGraph1.firstPrintDate         = firstPrintDate;
               trendGraph1.lastPrintDate          = lastPrintDate;
               trendGraph1.exams = exams;
               trendGraph1.Exams = Exams;
            
            }
      }
         }

      /// <summary>
      /// Start drawing trend waveforms again.
      /// </summary>
      protected virtual void AddTrendWaveforms()
         {
         // Resets the running range. CheckY only widens it, so the Y axis always spans at least 0
         // to 1 in absolute and percent modes.
         minY = 0;
         maxY = 1;
         // With no exams loaded the waveforms are left as they are and only the Y axis and titles
         // below are updated.
         if ( exams != null && exams.Length >= 1 )
            {
            // Waveform objects are rebuilt from scratch each time, so only the parameters
            // currently enabled get a fresh waveform and points.
            trendGraph1.Waveforms.Clear();

            // set waveforms
            if ( ShowFVC )
               {
               // Each parameter has its own colour and node shape; in greyscale they differ only
               // by dash style (FVC solid, FEV1 dot, FEV1/FVC dash-dot, PEF dash) and node shape.
               var pen = DashStyle.Solid;
               var color = Color.Green;

               if ( RenderGreyScale )
                  {
                  color = Color.Black;
                  }

               waveFvc = new TrendGraphControl.TrendWaveform( color, pen, TrendGraphControl.TrendWaveform.NodeStyleEnum.Rectangle, rp.GetString( "ParamFvc" ) );
               trendGraph1.Waveforms.Add( waveFvc );                              // add FVC waveform
               }

            if ( ShowFEV1 )
               {
               var pen = DashStyle.Solid;
               var color = Color.Purple;
               if (RenderGreyScale)
                  {
                  pen = DashStyle.Dot;
                  color = Color.Black;
                  }

               waveFev1 = new TrendGraphControl.TrendWaveform( color, pen, TrendGraphControl.TrendWaveform.NodeStyleEnum.Cross, rp.GetString( "ParamFev1" ) );
               trendGraph1.Waveforms.Add( waveFev1 );                             // add FEV1 waveform
               }

            // The FEV1/FVC ratio is neither created nor plotted in percent-predicted mode.
            if ( ShowFEV1FVC && trendOption != TrendOptionEnum.PredictedPercentage )
               {
               var pen = DashStyle.Solid;
               var color = Color.Brown;
               if ( RenderGreyScale )
                  {
                  pen = DashStyle.DashDot;
                  color = Color.Black;
                  }

               waveFev1FVC = new TrendGraphControl.TrendWaveform( color, pen, TrendGraphControl.TrendWaveform.NodeStyleEnum.Triangle, rp.GetString( "ParamFev1Fvc" ) );
               trendGraph1.Waveforms.Add( waveFev1FVC );                          // add FEV1/FVC waveform
               }

            if ( ShowPEF )
               {
               var pen = DashStyle.Solid;
               var color = Color.Blue;
               if ( RenderGreyScale )
                  {
                  pen = DashStyle.Dash;
                  color = Color.Black;
                  }

               wavePef = new TrendGraphControl.TrendWaveform( color, pen, TrendGraphControl.TrendWaveform.NodeStyleEnum.Circle, rp.GetString( "ParamPef" ) );
               trendGraph1.Waveforms.Add( wavePef );                              // add PEF waveform
               }


            // draw trend waveforms
            uint addedExamsCount = 0;
            // The unit abbreviation is passed to the reproducibility criteria factory together
            // with the flow unit.
            string unitsShortForm;
            if ( settings.DisplaySettings.FlowUnits == FlowUnit.Lpm )
                unitsShortForm = rp.GetString("UnitsShortFormLpm");
            else
                unitsShortForm = rp.GetString("UnitsShortFormLps");

            System.Windows.Application.Current.Properties.Remove( ApplicationProperty.NormalValueList );
            foreach ( var exam in exams )
               {
               // Yields one result per stage of the exam, built from the configured acceptance
               // criteria and the patient's age.
               var crit =    new ExaminationReproducibilityCriteriaCompiler( new ReproducibilityCriteriaFactory()
                                                                                            .Create( settings.SpirometrySettings.AcceptanceCriteria,
                                                                                                     settings.SpirometrySettings.CustomAcceptanceCriteriaSettings,
                                                                                                     exam.Patient.Age,
                                                                                                     settings.DisplaySettings.FlowUnits, unitsShortForm, rp ) )
                                                                  .Compile( (SpirometryExamination)exam );

               // The normal-value list is cached in application properties under a fixed key. It
               // is cleared before the first exam of each drawing, so one built for another
               // reference set or ethnicity is not reused, and then rebuilt only when age, gender,
               // height, weight or factor differ from the cached patient.
               var lst = (LastNormalValueList)System.Windows.Application.Current.Properties[ApplicationProperty.NormalValueList];
               if(lst != null)
               {
                  if (lst.patient.Age != exam.Patient.Age || lst.patient.Gender != exam.Patient.Gender || lst.patient.Height != exam.Patient.Height || lst.patient.Weight != exam.Patient.Weight || lst.patient.Factor != exam.Patient.Factor)
                        { lst = null; }
               }
               if(lst == null)
               {
                  var _nrmVal = NormalValueSetFactory.Create( trendNormalValSet );
                  var _pat    = exam.Patient;
                  // The trend ethnicity is assigned to the exam's patient before the
                  // predicted-value list is created, so every exam uses the same ethnicity.
                  _pat.EthnicOrigin = trendEthnicity;
                  var nrmlVal = _nrmVal.CreateList( _pat );
                  lst = new LastNormalValueList();
                  lst.patient = _pat;
                  lst.normalvaluelist = nrmlVal;
                  System.Windows.Application.Current.Properties[ApplicationProperty.NormalValueList] = lst;
               }
               

               bool hasData  = true;
               int  stage    = 0;
               // Each criteria result is treated as the next stage number, counting from 0 for the
               // first result.
               foreach ( var item in crit )
                  {
                  if ( item.ResultType == ReproducibilityCriteriaResultType.CriteriaMet )
                     {
                     hasData = true; //criterias are met
                     }
                  else
                     {
                     hasData = false;
                     }

                  // A stage is plotted when its criteria are met, or whenever QualityMetOnly is
                  // off.
                  if ( hasData || QualityMetOnly == false )
                     {
                     // Stage 0 counts as baseline; any higher stage counts as post.
                     if ( stageSetting == TrendStageOptionEnum.AllStages || ( stageSetting == TrendStageOptionEnum.BaseOnly && stage == 0 ) || ( stageSetting == TrendStageOptionEnum.PostOnly && stage > 0 ) ) //stage selection
                        {
                        // Counts stages that passed both filters, even when no best test is found
                        // for them.
                        addedExamsCount++;
                        var calc = new ForcedBestTestCalculator( exam, settings.SpirometrySettings.ForcedBestCriteria );
                        Test best = new SpirometryTest();
                        // A failure to find a best test skips the stage without stopping the other
                        // stages or exams.
                        try
                        {
                           best = (SpirometryTest)calc.GetBestTest( stage, TestType.ForcedSpirometry );
                        }
                        catch
                        {
                           best = null;
                        }
                        if ( best != null )
                           {
                           var bestForcedTest = best as SpirometryForcedTest;

                           //if best test is taken from "different date"
                           if (best.IsBest == BestCriteria.IndividualBest)
                              {
                              // For an individual best, the plotted date becomes the latest test
                              // time in that stage, and the graph's end date is set to it.
                              var allTestsForStage = exam.Tests.Where( t => t.Stage == stage ).ToList();
                              DateTime latestDate = DateTime.Now.AddYears(-150);
                              foreach(var test in allTestsForStage)
                                 {
                                 if(test.DateTime.CompareTo(latestDate) > 0)
                                    {
                                    latestDate = test.DateTime;
                                    }
                                 }
                              // This changes the DateTime of the best test object itself, which
                              // PlotValue then uses as the point's X position.
                              bestForcedTest.DateTime = latestDate;
                              trendGraph1.lastPrintDate = latestDate;
                              }

                           // The cached list is non-null here, since it is rebuilt above whenever
                           // it is missing or belongs to another patient.
                           if ( ShowFVC )
                              {
                              PlotValue( waveFvc, bestForcedTest, (float)bestForcedTest.GetMeasurement( SpirometryParameter.Fvc ).Value, SpirometryParameter.Fvc, lst.normalvaluelist ); // add FVC value to the waveform
                              }

                           if ( ShowFEV1 )
                              {
                              PlotValue( waveFev1, bestForcedTest, (float)bestForcedTest.GetMeasurement( SpirometryParameter.Fev1 ).Value, SpirometryParameter.Fev1, lst.normalvaluelist ); // add FEV1 value to the waveform
                              }

                           if ( ShowFEV1FVC && trendOption != TrendOptionEnum.PredictedPercentage )
                              {
                              PlotValue( waveFev1FVC, bestForcedTest, (float)bestForcedTest.GetMeasurement( SpirometryParameter.Fev1Fvc ).Value, SpirometryParameter.Fev1Fvc, lst.normalvaluelist ); // add FEV1/FVC value to the waveform
                              }

                           if ( ShowPEF )
                              {
                              PlotValue( wavePef, bestForcedTest, (float)bestForcedTest.GetMeasurement( SpirometryParameter.Pef ).Value, SpirometryParameter.Pef, lst.normalvaluelist ); // add PEF value to the waveform
                              }
                           }
                        }
                     }
                  stage++;
                  }

               // The count accumulates across exams, so after the last exam the warning remains
               // only if no stage of any exam passed the filters.
               if (addedExamsCount == 0)
               {
                  trendGraph1.WarningMessage = rp.GetString("InsufficientExamsForTrend");
               }
               else
         {
            trendGraph1.WarningMessage = "";
         }
            }
         }

         // set the Y range again, Y value may be altered during drawing waveforms
         switch ( trendOption )
            {
            // Absolute values use unit ticks and the flow-unit title. E.g. a largest point of 4.3
            // raises maxY to 5, giving a 0 to 5 axis.
            case TrendOptionEnum.AbsoluteValues:
               trendGraph1.SetYRange( minY, maxY );
               trendGraph1.SetYTicks( 1 );
               string title;
               if ( settings.DisplaySettings.FlowUnits == FlowUnit.Lps )
                  title = rp.GetString( "TrendAxisXLabel" );
               else
                  title = rp.GetString( "TrendAxisXLabel_LPM" );
               trendGraph1.TitleY         = title;
               trendGraph1.TitleX         = rp.GetString( "TrendAxisYLabel" );
               GraphInfo                  = rp.GetString( "TrendZoomInfo1" );
               break;
            case TrendOptionEnum.PredictedPercentage:
               // Percent predicted adds 10 above the highest rounded point, e.g. 97.2 becomes 98
               // and the axis runs to 108, with ticks every 10.
               trendGraph1.SetYRange( minY, ( maxY + 10 ) );
               trendGraph1.SetYTicks( 10 );
               trendGraph1.TitleY         = rp.GetString( "PercentagePredicted" );
               trendGraph1.TitleX         = rp.GetString( "TrendAxisYLabel" );
               GraphInfo                  = rp.GetString( "TrendZoomInfo1" );
               break;
            case TrendOptionEnum.PredictedZScore:
               // CheckY has already made the z-score range symmetric and at least -2 to 2.
               trendGraph1.SetYRange( minY, maxY );
               trendGraph1.SetYTicks( 1 );
               trendGraph1.TitleY                  = rp.GetString( "zScore" );
               trendGraph1.TitleX                  = rp.GetString( "TrendAxisYLabel" );
               GraphInfo                           = rp.GetString( "TrendZoomInfo2" );
               break;
            }

         trendGraph1.Invalidate();
         }

      /// <summary>
      /// Adds data to the graph based on a value within a point in time.
      /// </summary>
      /// <param name="waveform">The waveform to add data to.</param>
      /// <param name="test">The test containing results.</param>
      /// <param name="value">The value to plot.</param>
      /// <param name="predictedSet">The predicted set to calculate a percent predicted or Z score from (if graphing such data).</param>
      protected virtual void PlotValue( TrendGraphControl.TrendWaveform waveform, SpirometryTest test, float value, SpirometryParameter indice, NormalValueList predictedSet )
         {
         // Zero and negative values are never plotted and do not affect the range.
         if ( value > 0 )
            {
            float plotValue = 0;
            switch ( trendOption )
               {
               case TrendOptionEnum.AbsoluteValues:
                  // For FEV1/FVC the stored value is divided by 10, so a stored 750 would plot as
                  // 75.
                  if ( indice == SpirometryParameter.Fev1Fvc ) // convert the FEV1/FVC ratio from 0.xx to xx.x%
                     plotValue = value / 10f;
                  else if ( indice == SpirometryParameter.Pef )
                      { //convert PEF lpm to lps if needed
                      // With flow shown in litres per second PEF is kept as stored; otherwise it
                      // is multiplied by 0.6, so 10 plots as 6.
                      if (settings.DisplaySettings.FlowUnits == FlowUnit.Lps)
                          plotValue = value;
                      else 
                          plotValue = value * 0.6f;
                      }
                  else
                     plotValue = value;
                  break;
               case TrendOptionEnum.PredictedPercentage:
                  // When the predicted set, the parameter's predicted value or a non-zero value is
                  // missing, plotValue stays 0 and the point is still added at 0.
                  if ( predictedSet != null )
                     {
                     var normValue = predictedSet.GetNormalValue( indice );
                     if ( normValue != null )
                        {
                        // Percent predicted is measured divided by predicted times 100, e.g. 3.0
                        // against 4.0 gives 75.
                        if ( normValue.Value != 0 )
                           plotValue = (float)( value / normValue.Value * 100 );
                        }
                     }
                  break;
               case TrendOptionEnum.PredictedZScore:
                  if ( predictedSet != null )
                     {
                     var normValue = predictedSet.GetNormalValue( indice );
                     // Missing predicted values leave a z-score of 0 on the plot.
                     if ( normValue != null )
                        plotValue = (float)CalculateZScore( value, normValue );
                     }
                  break;
               }

            // The X position comes from the graph's conversion of the test time to minutes, and
            // the test is attached to the point.
            waveform.Points.Add( new TrendGraphControl.TrendWaveform.TrendPoint( trendGraph1.Minutes( test.DateTime ), plotValue, test ) ); // add point to the waveform
            // Widens minY/maxY so the axis set after drawing covers this point.
            CheckY( plotValue ); // recalculate the display range
            }
         }

      /// <summary>
      /// Chooses the z-score formula from the predicted value's FORM string and returns 0 for any
      /// other form. Example for LIN: measured 3.0, predicted 4.0, SD 0.5 gives (3.0 - 4.0) / 0.5 =
      /// -2.
      /// </summary>
      private double CalculateZScore( float value, NormalValue normVal )
         {
         double z = 0;
         switch ( normVal.FORM )
            {
            case "LIN":
               z = ( value - normVal.Value ) / normVal.SD;
               break;
            // The square-root and log forms compare transformed measured and predicted values over
            // the same SD; the log form needs both values positive.
            case "SQRT":
               double a = Math.Sqrt( value );
               double b = Math.Sqrt( normVal.Value );
               z = ( a - b ) / normVal.SD;
               break;
            case "LN":
               double c = Math.Log( value );
               double d = Math.Log( normVal.Value );
               z = ( c - d ) / normVal.SD;
               break;
            case "GLI":
               // For FEV1/FVC the measured value and M, L and S are all divided by 100 before the
               // LMS formula ((value / M) ^ L - 1) / (L * S) is applied.
               if ( normVal.Parameter == SpirometryParameter.Fev1Fvc )
                  {
                  z = ( Math.Pow( ( value / 100.0 / ( normVal.M / 100.0 ) ), ( normVal.L / 100.0 ) ) - 1.0 ) / ( normVal.L / 100.0 * ( normVal.S / 100.0 ) );
                  }
               else
                  {
                  // Example: value 3.0, M 3.0 gives (1 - 1) / (L * S) = 0 whatever L and S are.
                  z = ( Math.Pow( ( value / ( normVal.M ) ), normVal.L ) - 1.0 ) / ( normVal.L * normVal.S );
                  }
               break;
            }

         return z;
         }

      /// <summary>
      /// Recalculates graph scale based on the param given.
      /// </summary>
      /// <param name="value">Value to use to recalculate the display range.</param>
      protected virtual void CheckY( float value )
         {
         // Bounds are rounded outward to whole numbers, e.g. 4.3 raises maxY to 5 and -0.5 lowers
         // minY to -1.
         if ( value >= maxY )
            maxY = (float)Math.Ceiling( value );
         if ( value <= minY )
            minY = (float)Math.Floor( value );
         // In z-score mode the range is made symmetric around 0 from the larger bound. E.g. maxY 3
         // with minY -1 becomes -3 to 3, and anything narrower than -2 to 2 is widened to that.
         if ( trendOption == TrendOptionEnum.PredictedZScore )
            {
            if ( Math.Abs( maxY ) > Math.Abs( minY ) )
               minY = -maxY;
            else
               maxY = -minY;

            if ( maxY < 2 )
               {
               maxY = 2;
               minY = -2;
               }
            }
         }

      /// <summary>
      /// The three display-mode properties act as radio buttons: setting true switches the mode and
      /// redraws, and setting false is ignored.
      /// </summary>
      public bool MeasuredVal
         {
         get { return trendOption == TrendOptionEnum.AbsoluteValues; }
         set
            {
            // The mode is saved into the temporary settings before redrawing, so they follow the
            // current view.
            if ( value && trendOption != TrendOptionEnum.AbsoluteValues )
               {
               trendOption = TrendOptionEnum.AbsoluteValues;
               if (tempTrendSettings != null)
                  tempTrendSettings.DisplayOption = TrendOptionEnum.AbsoluteValues;
               NotifyPropertyChanged( "PercentPred" );
               AddTrendWaveforms();
               }
            }
         }

      public bool PercentPred
         {
         get { return trendOption == TrendOptionEnum.PredictedPercentage; }
         set
            {
            if ( value && trendOption != TrendOptionEnum.PredictedPercentage )
               {
               trendOption = TrendOptionEnum.PredictedPercentage;
               if ( tempTrendSettings != null )
                  tempTrendSettings.DisplayOption = TrendOptionEnum.PredictedPercentage;
               NotifyPropertyChanged( "PercentPred" );
               AddTrendWaveforms();
               }
            }
         }

      public bool ZScore
         {
         get { return trendOption == TrendOptionEnum.PredictedZScore; }
         set
            {
            if ( value && trendOption != TrendOptionEnum.PredictedZScore )
               {
               trendOption = TrendOptionEnum.PredictedZScore;
               if ( tempTrendSettings != null )
                  tempTrendSettings.DisplayOption = TrendOptionEnum.PredictedZScore;
               NotifyPropertyChanged( "PercentPred" );
               AddTrendWaveforms();
               }
            }
         }

      public bool          ShowFEV1
         {
         get { return showFEV1; }
         set
            {
            // Each Show setter acts only on a real change, writes the value into the temporary
            // settings when present, and rebuilds every waveform.
            if ( value != showFEV1 )
               {
               showFEV1 = value;
               if ( tempTrendSettings != null )
                  tempTrendSettings.ShowFEV1 = value;
               AddTrendWaveforms();
               }
            }
         }

      public bool          ShowFVC
         {
         get { return showFVC; }
         set
            {
            if ( value != showFVC )
               {
               showFVC = value;
               if ( tempTrendSettings != null )
                  tempTrendSettings.ShowFVC = value;
               AddTrendWaveforms();
               }
            }
         }

      public bool          ShowPEF
         {
         get { return showPEF; }
         set
            {
            if ( value != showPEF )
               {
               showPEF = value;
               if ( tempTrendSettings != null )
                  tempTrendSettings.ShowPEF = value;
               AddTrendWaveforms();
               }
            }
         }

      public bool ShowFEV1FVC
         {
         get { return showFEV1FVC; }
         set
            {
            if ( value != showFEV1FVC )
               {
               showFEV1FVC = value;
               if ( tempTrendSettings != null )
                  tempTrendSettings.ShowRATIO = value;
               AddTrendWaveforms();
               }
            }
         }

      /// <summary>
      /// When on, stages whose reproducibility criteria are not met are left out of the trend.
      /// </summary>
      public bool QualityMetOnly
         {
         get { return qualityMetOnly; }
         set
            {
            if ( value != qualityMetOnly )
               {
               qualityMetOnly = value;
               if ( tempTrendSettings != null )
                  tempTrendSettings.ShowCriteriaMetOnly = value;
               AddTrendWaveforms();
               }
            }
         }

      /// <summary>
      /// The list of stage choices and their display strings that the ShowStage property looks up.
      /// </summary>
      public ICollection< KeyValuePair<TrendStageOptionEnum, string> > showStage { get; set; }

      public KeyValuePair< TrendStageOptionEnum, string > ShowStage
         {
         // Returns the pair for the current stage option, or a default pair when none matches.
         get { return showStage.FirstOrDefault( d => d.Key == stageSetting ); }
         set
            {
            // Redraws only when a different stage option is chosen, and copies it into the
            // temporary settings first.
            if ( value.Key != stageSetting )
               {
               stageSetting = value.Key;
               if ( tempTrendSettings != null )
                  tempTrendSettings.StageOption = value.Key;
               AddTrendWaveforms();
               }
            }
         }

      /// <summary>
      /// Zoom hint text set by AddTrendWaveforms according to the display mode, raising change
      /// notification on every set.
      /// </summary>
      public string GraphInfo
         {
         get { return graphInfo; }
         set
            {
            graphInfo = value;
            NotifyPropertyChanged( () => GraphInfo );
            }
         }


      private string               graphInfo      = "";
      /// <summary>
      /// Running Y range shared by AddTrendWaveforms, PlotValue and CheckY; reset at the start of
      /// each drawing.
      /// </summary>
      private float                minY;
      private float                maxY;
      /// <summary>
      /// Live collection of exams with kept tests, filled by SetPatient and extended by
      /// AddExamToTrend.
      /// </summary>
      private ICollection<IExamination>       Exams;
      /// <summary>
      /// Sorted snapshot of Exams that AddTrendWaveforms iterates; ascending after SetPatient,
      /// descending after AddExamToTrend.
      /// </summary>
      private IExamination[]       exams;
      /// <summary>
      /// Waveforms from the last drawing; each is replaced only when its parameter is enabled at
      /// that time.
      /// </summary>
      private TrendGraphControl.TrendWaveform waveFvc;
      private TrendGraphControl.TrendWaveform waveFev1;
      private TrendGraphControl.TrendWaveform wavePef;
      private TrendGraphControl.TrendWaveform waveFev1FVC;
      private TrendOptionEnum      trendOption;
      private bool                 renderGreyScale   = false;
      private bool                 showFEV1          = true;
      private bool                 showFVC           = true;
      private bool                 showPEF           = true;
      private bool                 showFEV1FVC       = false;
      private bool                 qualityMetOnly    = false;
      private TrendStageOptionEnum stageSetting;

      /// <summary>
      /// Rebuilds every waveform from the current options.
      /// </summary>
      private void OnTrendOptionsChanged( object sender, EventArgs e )
         {
         AddTrendWaveforms();
         }

      /// <summary>
      /// Paints the z-score background on each repaint, and nothing in the other modes. It fills
      /// the plot area with the outer colour, paints inner-colour areas over it and draws dotted
      /// lines at +1.645 and -1.645.
      /// </summary>
      protected void TrendGraph_OnDrawBackgroundOverlay( Graphics graphics )
         {
         if ( trendOption == TrendOptionEnum.PredictedZScore )
            {
            Color outerColor = Color.Bisque;
            Color innerColor = Color.PaleGreen;
            if ( RenderGreyScale )
               {
               outerColor = Color.DarkGray;
               innerColor = Color.LightGray;
               }
            // Clipping keeps the fills inside the plot rectangle; it is reset at the end so later
            // drawing is not clipped.
            graphics.SetClip( trendGraph1.GraphRectangle );
            using ( Brush brush_outer_if = new SolidBrush( outerColor ) )
               {
               graphics.FillRectangle( brush_outer_if, trendGraph1.GraphRectangle );
               }

            using ( Brush brush_inner_if = new SolidBrush( innerColor ) )
               {
               // A rectangle anchored at the zero line whose height is the distance from the top
               // of the plot to that line.
               graphics.FillRectangle( brush_inner_if, (int)trendGraph1.GraphRectangle.Left, (float)trendGraph1.AxisY.ScaledValueToLogicalValue( 0 ),
                   (int)( trendGraph1.GraphRectangle.Right - trendGraph1.GraphRectangle.Left ), (float)trendGraph1.AxisY.ScaledValueToLogicalValue( 0 ) - trendGraph1.GraphRectangle.Top );
               // The band between -1.645 and +1.645; Math.Min and Math.Abs give the top edge and a
               // positive height whichever way the axis maps values.
               graphics.FillRectangle( brush_inner_if, (int)trendGraph1.GraphRectangle.Left, (int)Math.Min( trendGraph1.AxisY.ScaledValueToLogicalValue( -1.645f ), trendGraph1.AxisY.ScaledValueToLogicalValue( 1.645f ) ),
                   (int)( trendGraph1.GraphRectangle.Right - trendGraph1.GraphRectangle.Left ), (int)Math.Abs( trendGraph1.AxisY.ScaledValueToLogicalValue( 1.645f ) - trendGraph1.AxisY.ScaledValueToLogicalValue( -1.645f ) ) ); // draw a quadrangle for an inner field

               }
            // The pen width is in the graph's drawing units; the dotted lines mark the two band
            // edges across the full plot width.
            using ( Pen pen = new Pen( Color.Black, 25f ) )
               {
               pen.DashStyle = DashStyle.Dot;
               graphics.DrawLine( pen, trendGraph1.GraphRectangle.Left, trendGraph1.AxisY.ScaledValueToLogicalValue( 1.645f ), trendGraph1.GraphRectangle.Right, trendGraph1.AxisY.ScaledValueToLogicalValue( 1.645f ) ); // upper limit line
               graphics.DrawLine( pen, trendGraph1.GraphRectangle.Left, trendGraph1.AxisY.ScaledValueToLogicalValue( -1.645f ), trendGraph1.GraphRectangle.Right, trendGraph1.AxisY.ScaledValueToLogicalValue( -1.645f ) ); // lower limit line
               }
            graphics.ResetClip();
            }
         }
      }
   }
