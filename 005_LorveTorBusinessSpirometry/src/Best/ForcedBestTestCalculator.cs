/*
 * Picks and builds the best forced-spirometry result for one stage of an examination, and supplies
 * comparison values for forced and relaxed blows. SetBestTestForStage goes through the stage's
 * non-excluded forced tests. It honours a user-picked test; otherwise it ranks tests by
 * GetMeasurementUsedForBest for the configured criteria and writes IsBest flags onto the tests in
 * place. It then hands back a composite built by CreateIndividualBestForStage. GetIndBestValues
 * returns a stored IndividualBest test or assembles a similar composite, and GetBestTest falls
 * back to a fresh calculator when no test is flagged. Every path uses the ATS-2019 switch captured
 * at construction to choose between per-parameter acceptable/usable flags and the older whole-blow
 * quality grade.
 */
using LorveTor.Business.Spirometry.Quality;
using LorveTor.Business.Spirometry.Quality.Ats;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorveTor.Business.Spirometry.Best
{
    /// <summary>
    /// Holds one examination and one ranking criteria in readonly fields, so all per-call working
    /// state lives in locals. SetBestTestForStage and GetBestTest do change IsBest on the
    /// examination's own test objects, which callers then see through that examination.
    /// </summary>
    public class ForcedBestTestCalculator
    {
        /// <summary>
        /// Decides what GetMeasurementUsedForBest adds up and which BestCriteria flag GetBestType
        /// writes on a chosen test. It also decides whether the composite builders take separate
        /// per-parameter maxima (IndividualBest) or copy secondary parameters from one top-ranked
        /// test.
        /// </summary>
        private readonly ForcedBestCriteria _bestCriteria;

        /// <summary>
        /// Source of every test read here. Tests is filtered again on each call, so tests added
        /// between calls are seen, and IsBest on its elements is written in place.
        /// </summary>
        private readonly IExamination _examination;

        /// <summary>
        /// Copied from examination.isAts2019 once, so a later change to the examination's flag does
        /// not reach an existing calculator. True selects the per-parameter acceptable/usable path
        /// in each method; false selects the path based on IsGoodOrShortQuality or AtsQuality.
        /// </summary>
        private readonly bool _useAts2019;

        /// <summary>
        /// The examination must be non-null because its isAts2019 is read at once. bestCriteria is
        /// stored as given; a value with no case falls to the default branches, which give
        /// BestCriteria.None and a ranking value of 0.
        /// </summary>
        public ForcedBestTestCalculator(IExamination examination, ForcedBestCriteria bestCriteria)
        {
            _examination = examination;
            _bestCriteria = bestCriteria;
            _useAts2019 = examination.isAts2019;
        }

        /// <summary>
        /// Marks the best forced test of a stage and returns a composite result. A user-picked test
        /// wins outright. Otherwise each ranked test is reset to None, and the qualifying test with
        /// the highest ranking value gets GetBestType(_bestCriteria). The exception is
        /// IndividualBest criteria outside live testing, where no flag is set. When the stage has
        /// tests, the object returned is always the new composite from
        /// CreateIndividualBestForStage, never one of the stage's tests; null comes back only when
        /// the stage has no non-excluded forced test.
        /// </summary>
        public ITest SetBestTestForStage(int stage, bool LiveTesting)
        {
            SpirometryForcedTest spirometryForcedTest = null;

            var iCountOfTests = 0;

            // Only non-excluded forced tests of this stage take part. Excluded tests keep whatever
            // IsBest they already had, because neither pass below reaches them.
            var list = _examination.Tests.Where(t => t.Stage == stage && t.Type == TestType.ForcedSpirometry && !t.Excluded)
                .ToList();

            // With nothing to rank, null is returned before any flag is touched and before a
            // composite is built.
            if (!list.Any())
            {
                return null;
            }

            // A new checker and assessor are made on every call, so no checker instance is shared
            // between calls or with the composite builder, which makes its own.
            var checker = new SpirometryForcedTestAtsQualityAssesor(false);

            var assesor = new AllTestsInStageBadQualityChecker(checker, false);

            // These three stage-wide flags are computed once, before either loop, and they widen
            // the gates below. When AllTestsAreBadInStage reports true, every test is admitted
            // whatever its own grade. The FVC and FEV1 flags waive the matching acceptable/usable
            // requirement on ATS-2019 data in the same way.
            var forceAccOrgAnyA = assesor.AllTestsAreBadInStage(_examination, TestType.ForcedSpirometry, stage);
            var forceAccOrgAnyFvc = assesor.AllFvcAreBadInStage(_examination, TestType.ForcedSpirometry, stage);
            var forceAccOrgAnyFev1 = assesor.AllFev1AreBadInStage(_examination, TestType.ForcedSpirometry, stage);

            // A user-chosen test takes priority. The first one in list order is stamped UserBest
            // and becomes the candidate, so the ranking pass below is skipped entirely. All other
            // tests then keep their earlier IsBest values, including any further test with
            // IsUserBest set.
            foreach (SpirometryForcedTest test in list)
            {
                if (test.Stage == stage && test.IsUserBest)
                {
                    test.IsBest = BestCriteria.UserBest;
                    spirometryForcedTest = test;
                    break;
                }
            }
            // Ranking pass, run only when there is no user pick. Tests already flagged
            // IndividualBest are skipped: they are neither reset nor ranked.
            if (spirometryForcedTest == null)
            {
                foreach (SpirometryForcedTest test in list)
                {
                    if (test.Stage == stage && test.IsBest != BestCriteria.IndividualBest)
                    {
                        // Each ranked test is cleared first, so a flag left by an earlier call
                        // disappears. After the pass, at most one ranked test carries the criteria
                        // flag.
                        test.IsBest = BestCriteria.None;

                            // ATS-2019 path. A test joins the ranking when it is good or short
                            // quality, when all tests in the stage are bad, or when any of its
                            // FEV1/FVC acceptable or usable flags is set.
                            if (_useAts2019)
                            {
                                if ((checker.IsGoodOrShortQuality(test) || forceAccOrgAnyA || testHasUsableResult(test)))
                                {
                                   
                                        // The first qualifying test becomes the candidate with no
                                        // per-parameter check, even under Fev1 or Fvc criteria.
                                        // Only later replacements must pass the acceptable/usable
                                        // vetoes below.
                                        if (spirometryForcedTest == null)
                                        {
                                            spirometryForcedTest = test;
                                            // Under IndividualBest criteria the candidate is
                                            // tracked but not flagged unless LiveTesting is true.
                                            // Outside live testing no ranked test ends up marked,
                                            // and the composite returned at the end is the only
                                            // best result.
                                            if (_bestCriteria != ForcedBestCriteria.IndividualBest || LiveTesting)
                                            {
                                                spirometryForcedTest.IsBest = GetBestType(_bestCriteria);
                                            }
                                        }
                                        else if (GetMeasurementUsedForBest(test) > GetMeasurementUsedForBest(spirometryForcedTest))
                                        {
                                            // Reached only when the newcomer's ranking value is
                                            // strictly greater, so on a tie the earlier test in
                                            // list order stays best. Example with Fev1AndFvc: the
                                            // candidate has 3.1 + 4.0 = 7.1 and the next test has
                                            // 3.2 + 3.95 = 7.15. The next test is then considered,
                                            // subject to the vetoes that follow.
                                            var setBestTest = true;

                                            // Under Fev1AndFvc the newcomer needs FEV1 acceptable
                                            // or usable and FVC acceptable or usable. Each
                                            // requirement is waived when the matching stage-wide
                                            // all-bad flag is true. Because && binds tighter than
                                            // ||, a failure on either parameter alone is enough to
                                            // block the switch.
                                            if (_bestCriteria == ForcedBestCriteria.Fev1AndFvc &&
                                                (!(test.IsFev1Acceptable || test.IsFev1Usable) && !forceAccOrgAnyFev1 || !(test.IsFvcAcceptable || test.IsFvcUsable) && !forceAccOrgAnyFvc))
                                            {
                                                setBestTest = false;
                                            }
                                            // Fev1 criteria checks only the FEV1 flags. A higher
                                            // FEV1 from a blow whose FEV1 is neither acceptable
                                            // nor usable cannot displace the candidate, unless the
                                            // stage-wide FEV1 flag is true.
                                            if (_bestCriteria == ForcedBestCriteria.Fev1 && (!(test.IsFev1Acceptable || test.IsFev1Usable) && !forceAccOrgAnyFev1))
                                            {
                                                setBestTest = false;
                                            }
                                            // Fvc criteria mirrors the FEV1 rule, using the FVC
                                            // flags and the stage-wide FVC flag. Pef criteria has
                                            // no veto at all, so any higher PEF from a qualifying
                                            // test takes over.
                                            if (_bestCriteria == ForcedBestCriteria.Fvc && (!(test.IsFvcAcceptable || test.IsFvcUsable) && !forceAccOrgAnyFvc))
                                            {
                                                setBestTest = false;
                                            }

                                            if (setBestTest)
                                            {
                                                // The outgoing candidate is cleared before the
                                                // hand-over, so only the newest winner keeps a flag.
                                                spirometryForcedTest.IsBest = BestCriteria.None;
                                                spirometryForcedTest = test;

                                                // Same flagging rule as for the first candidate:
                                                // with IndividualBest criteria the new winner is
                                                // flagged only during live testing.
                                                if (_bestCriteria != ForcedBestCriteria.IndividualBest ||
                                                    LiveTesting)
                                                {
                                                    spirometryForcedTest.IsBest = GetBestType(_bestCriteria);
                                                }
                                            }

                                        

                                    }
                                }

                            }
                            else
                            {
                                // Pre-2019 path. Only the whole-blow grade or the stage-wide
                                // all-bad flag admits a test, and there are no per-parameter
                                // vetoes. The highest ranking value among admitted tests wins, and
                                // ties go to the earlier test.
                                if (checker.IsGoodOrShortQuality(test) || forceAccOrgAnyA)
                                {
                                    if (spirometryForcedTest == null)
                                    {
                                        spirometryForcedTest = test;
                                        if (_bestCriteria != ForcedBestCriteria.IndividualBest || LiveTesting)
                                        {
                                            spirometryForcedTest.IsBest = GetBestType(_bestCriteria);
                                        }
                                    }
                                    else if (GetMeasurementUsedForBest(test) >
                                             GetMeasurementUsedForBest(spirometryForcedTest))
                                    {
                                        // Same hand-over as on the ATS-2019 path: the old winner
                                        // is cleared, then the new one is flagged only when the
                                        // criteria or live testing allow it.
                                        spirometryForcedTest.IsBest = BestCriteria.None;
                                        spirometryForcedTest = test;
                                        if (_bestCriteria != ForcedBestCriteria.IndividualBest || LiveTesting)
                                        {
                                            spirometryForcedTest.IsBest = GetBestType(_bestCriteria);
                                        }
                                    }
                                }
                            }
                        
                    }

                    iCountOfTests++;
                }
            }
            // The selection above only leaves IsBest flags on the stage's tests. The value
            // returned is replaced here by a newly built composite, which this method does not add
            // to the examination.
            spirometryForcedTest = CreateIndividualBestForStage(stage);
        
            return spirometryForcedTest;
        }
        /// <summary>
        /// Maps the ranking criteria to the flag written on a chosen test. A value without a case
        /// yields None.
        /// </summary>
        private BestCriteria GetBestType(ForcedBestCriteria criteria)
        {
            switch (criteria)
            {
                case ForcedBestCriteria.Fev1:
                    return BestCriteria.Fev1;
                case ForcedBestCriteria.Fev1AndFvc:
                    return BestCriteria.Fev1AndFvc;
                case ForcedBestCriteria.Fvc:
                    return BestCriteria.Fvc;
                // IndividualBest is written as Fev1AndFvc, matching GetMeasurementUsedForBest,
                // which ranks both criteria by FEV1 + FVC.
                case ForcedBestCriteria.IndividualBest:
                    return BestCriteria.Fev1AndFvc;
                case ForcedBestCriteria.None:
                    return BestCriteria.None;
                case ForcedBestCriteria.Pef:
                    return BestCriteria.Pef;
                // With UserBest as the criteria, the first qualifying test would be stamped
                // UserBest. Its ranking value is 0, so no later test can replace it.
                case ForcedBestCriteria.UserBest:
                    return BestCriteria.UserBest;
                default:
                    return BestCriteria.None;
            }
        }

        /// <summary>
        /// Returns the number tests are ranked by under the current criteria. Fev1AndFvc and
        /// IndividualBest add FEV1 and FVC, for example 3.2 + 4.1 = 7.3. Fev1, Fvc and Pef return
        /// that single value. None and UserBest leave 0, so under them nothing can beat the first
        /// qualifying test.
        /// </summary>
        public double GetMeasurementUsedForBest(SpirometryForcedTest test)
        {
            var usedValue = 0.0;
            switch (_bestCriteria)
            {

                case ForcedBestCriteria.Fev1AndFvc:
                case ForcedBestCriteria.IndividualBest:
                    var fevMeasurement = test.GetMeasurement(SpirometryParameter.Fev1);
                    var fvcMeasurement = test.GetMeasurement(SpirometryParameter.Fvc);

                    // If FEV1 or FVC is missing, the test ranks at 0, so any test with both values
                    // present and a positive sum outranks it.
                    if (fevMeasurement != null && fvcMeasurement != null)
                    {
                        usedValue = fevMeasurement.Value + fvcMeasurement.Value;
                    }
                    break;
                // Unlike the summed case, these single-parameter criteria read the measurement
                // without a null check. They expect the parameter to exist on every ranked test.
                case ForcedBestCriteria.Fev1:
                    usedValue = test.GetMeasurement(SpirometryParameter.Fev1).Value;
                    break;
                case ForcedBestCriteria.Fvc:
                    usedValue = test.GetMeasurement(SpirometryParameter.Fvc).Value;
                    break;
                case ForcedBestCriteria.Pef:
                    usedValue = test.GetMeasurement(SpirometryParameter.Pef).Value;
                    break;

            }

            return usedValue;
        }


        /// <summary>
        /// Builds a new forced test for the stage that merges the stage's tests. FEV1, FVC and PEF
        /// are maxima over the admitted tests; MVV comes from the highest-FEV1 test, and the flow
        /// curve from the highest-FVC test. The remaining parameters come as separate maxima
        /// (IndividualBest criteria), from the single top-ranked test (other criteria), or from the
        /// first admitted user-picked test. Excluded tests, stored IndividualBest tests and tests
        /// with at most one measurement are ignored. The result is returned, not added to the
        /// examination.
        /// </summary>
        public SpirometryForcedTest CreateIndividualBestForStage(int stage)
        {
            SpirometryForcedTest result = new SpirometryForcedTest();
            // Quality starts as Unknown and becomes GoodBlow unless AllTestsAreBadInStage reports
            // true. The composite's grade therefore describes the stage as a whole, not any single
            // blow.
            AtsQualityFlags quality = AtsQualityFlags.Unknown;
            // The composite takes the calculator's ATS-2019 switch, not the flag of any source
            // test.
            result.IsAts2019 = _useAts2019;
            // Every parameter starts at 0.0 and the maxima compare with strict >. Zero or negative
            // readings never replace the start value, and a parameter with no admitted test is
            // written as 0.
            double fev075 = 0.0;
            double fev1 = 0.0;
            double fev3 = 0.0;
            double fev6 = 0.0;
            double fvc = 0.0;
            double fet = 0.0;
            double pef = 0.0;
            double fef25 = 0.0;
            double fef50 = 0.0;
            double fef75 = 0.0;
            double fef2575 = 0.0;
            double met2575 = 0.0;
            double fiv1 = 0.0;
            double fivc = 0.0;
            double pif = 0.0;
            double fif25 = 0.0;
            double fif50 = 0.0;
            double fif75 = 0.0;
            // Ranking value of the test whose secondary parameters are currently copied. It is
            // used only under criteria other than IndividualBest.
            double fev1fvcBest = 0.0;
            double r50 = 0.0;
            double fir = 0.0;
            double mvv = 0.0;
            double ev = 0.0;
            double ev_perc = 0.0;
            double time_to_pef = 0.0;
            double peakTime = 0.0;
            // Set once a user-picked test has supplied the secondary parameters. After that no
            // later test changes them, although the FEV1, FVC, PEF and MVV maxima keep updating.
            bool gotFevOrMvv = false;
            // Same stage filter as SetBestTestForStage, with stored IndividualBest results also
            // left out so an earlier composite never feeds into a new one.
            var testsInThisStage = _examination.Tests.Where(t => t.Stage == stage && t.Type == TestType.ForcedSpirometry && t.IsBest != BestCriteria.IndividualBest && !t.Excluded).ToList();

            var checker = new SpirometryForcedTestAtsQualityAssesor(false);

            var assesor = new AllTestsInStageBadQualityChecker(checker, false);

            var forceAccOrgAnyA = assesor.AllTestsAreBadInStage(_examination, TestType.ForcedSpirometry, stage);
            var forceAccOrgAnyFvc = assesor.AllFvcAreBadInStage(_examination, TestType.ForcedSpirometry, stage);
            var forceAccOrgAnyFev1 = assesor.AllFev1AreBadInStage(_examination, TestType.ForcedSpirometry, stage);




            // When the stage-wide flag is true, quality stays Unknown even though the tests are
            // still merged below.
            if (!forceAccOrgAnyA)
            {
                quality = AtsQualityFlags.GoodBlow;
            }

            // Receives the flow curve of the highest-FVC test so far. It is cleared and refilled
            // on each new FVC maximum and ends up as the composite's LiveData.
            List<LiveDataPoint> list = new List<LiveDataPoint>();
            List<LiveDataPoint> list2 = new List<LiveDataPoint>();
            short num = 0;
            foreach (SpirometryForcedTest spirometryForcedTest in testsInThisStage)
            {
                // Tests with zero or one measurement are skipped outright, so a blow without
                // computed parameters cannot reach any maximum.
                if (spirometryForcedTest.Measurements.Count > 1)
                {
                    if (_useAts2019)
                    {
                        // ATS-2019: PEF is a maximum over every test that got this far, with no
                        // grade or flag check.
                        if(Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Pef).Value) > pef)
                            pef = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Pef).Value);

                        // FEV1 counts only from tests whose FEV1 is acceptable or usable, or from
                        // any test when the stage-wide FEV1 flag is true. MVV is taken from the
                        // same test, so it follows the FEV1 winner rather than being maximised
                        // itself. Example: FEV1 3.0 with MVV 105, then FEV1 3.2 with MVV 100,
                        // gives 3.2 and 100.
                        if((spirometryForcedTest.IsFev1Acceptable || spirometryForcedTest.IsFev1Usable || forceAccOrgAnyFev1) && Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev1).Value) > fev1)
                        {
                            fev1 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev1).Value);
                            mvv = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Mvv).Value);                          
                        }
                        // FVC follows the same rule using the FVC flags. The winning test's
                        // LiveData is copied into the lists, so the curve shown with the composite
                        // belongs to the test that set the FVC maximum.
                        if ((spirometryForcedTest.IsFvcAcceptable || spirometryForcedTest.IsFvcUsable || forceAccOrgAnyFvc) && Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fvc).Value) > fvc)
                        {
                            fvc = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fvc).Value);
                            list2.Clear();
                            list2.AddRange(spirometryForcedTest.LiveData);
                            list.Clear();
                            list.AddRange(spirometryForcedTest.LiveData);
                        }
                        // Secondary parameters come only from tests that are good or short
                        // quality, that are admitted because all tests in the stage are bad, or
                        // that have any acceptable or usable FEV1/FVC flag.
                        if (checker.IsGoodOrShortQuality(spirometryForcedTest) || forceAccOrgAnyA || (spirometryForcedTest.IsFvcAcceptable || spirometryForcedTest.IsFvcUsable || spirometryForcedTest.IsFev1Acceptable || spirometryForcedTest.IsFev1Usable))
                        {
                            // This branch handles ordinary tests while no user pick has been
                            // taken; the else-if further down handles a user-picked test.
                            if (!gotFevOrMvv && !spirometryForcedTest.IsUserBest)
                            {
                                // Under IndividualBest criteria each flow, volume and time
                                // parameter is maximised on its own, so the values may come from
                                // different blows. EV, EV%, time to PEF and peak time are not read
                                // in this branch and stay 0 unless a user-picked test supplies
                                // them.
                                if (_bestCriteria == ForcedBestCriteria.IndividualBest)
                                {
                                    if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef2575).Value) > fef2575)
                                        fef2575 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef2575).Value);
                                    if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Met2575).Value) > met2575)
                                        met2575 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Met2575).Value);
                                    if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef25).Value) > fef25)
                                        fef25 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef25).Value);
                                    if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef50).Value) > fef50)
                                        fef50 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef50).Value);
                                    if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef75).Value) > fef75)
                                        fef75 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef75).Value);
                                    if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev075).Value) > fev075)
                                        fev075 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev075).Value);
                                    if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev3).Value) > fev3)
                                        fev3 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev3).Value);
                                    if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev6).Value) > fev6)
                                        fev6 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev6).Value);
                                    if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fet).Value) > fet)
                                        fet = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fet).Value);
                                    if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fiv1).Value) > fiv1)
                                        fiv1 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fiv1).Value);
                                    if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fivc).Value) > fivc)
                                        fivc = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fivc).Value);
                                    if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Pif).Value) > pif)
                                        pif = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Pif).Value);
                                    if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif25).Value) > fif25)
                                        fif25 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif25).Value);
                                    if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif50).Value) > fif50)
                                        fif50 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif50).Value);
                                    // FIF75 is checked for null before it is read, so a test
                                    // without it still contributes all the other parameters.
                                    if (spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif75) != null && Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif75).Value) > fif75)
                                        fif75 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif75).Value);
                                    // R50 and FIR are recomputed from the running maxima each
                                    // time, so they can combine blows. Example: FIF50 5.0 over
                                    // FEF50 4.0 gives R50 125, and FIV1 3.6 over FIVC 4.0 gives
                                    // FIR 90. Once any test has had a positive FIV1, this gate
                                    // stays open for every later test.
                                    if (fiv1 > 0.0)
                                    {
                                        r50 = fif50 / fef50 * 100.0;
                                        fir = fiv1 / fivc * 100.0;
                                    }
                                }
                                else if (GetMeasurementUsedForBest(spirometryForcedTest) > fev1fvcBest)
                                {
                                    // Under other criteria, all secondary parameters are copied
                                    // together from the test with the highest ranking value, so
                                    // they belong to one blow. Example with Fev1AndFvc: 3.0 + 3.9
                                    // = 6.9 replaces 0, then 3.1 + 3.7 = 6.8 leaves the first
                                    // test's values in place.
                                    fev1fvcBest = GetMeasurementUsedForBest(spirometryForcedTest);
                                    fef2575 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef2575).Value);
                                    met2575 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Met2575).Value);
                                    fef25 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef25).Value);
                                    fef50 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef50).Value);
                                    fef75 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef75).Value);
                                    fev075 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev075).Value);
                                    fev3 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev3).Value);
                                    fev6 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev6).Value);
                                    fet = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fet).Value);
                                    fiv1 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fiv1).Value);
                                    fivc = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fivc).Value);
                                    ev = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Ev).Value);
                                    // EV% is EV divided by the same test's FVC, times 100: EV 0.12
                                    // with FVC 4.0 gives 3.0. It uses this blow's FVC, not the
                                    // composite's maximum FVC.
                                    ev_perc = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Ev).Value) / Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fvc).Value) *100.0;
                                    try
                                    {
                                        // If reading time to PEF throws, the empty catch keeps the
                                        // earlier value, which may come from another test or still
                                        // be 0.
                                        time_to_pef  = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.TimeToPef).Value);
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        // Peak time is handled the same way, so a test without it
                                        // leaves the previous value.
                                        peakTime = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.PeakTime).Value);
                                    }
                                    catch
                                    {
                                    }
                                    pif = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Pif).Value);
                                    // FIVC + FIV1 only gates the R50/FIR update: when both are 0
                                    // the earlier ratios remain. Here the ratios use this test's
                                    // own values, because all four inputs were just copied from
                                    // it.
                                    var a5 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fivc).Value);
                                    var b5 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fiv1).Value);
                                    var ex5 = a5 + b5;
                                    fif25 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif25).Value);
                                    fif50 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif50).Value);
                                    if (spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif75) != null)
                                        fif75 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif75).Value);
                                    if (ex5 > 0.0)
                                    {
                                        r50 = fif50 / fef50 * 100.0;
                                        fir = fiv1 / fivc * 100.0;
                                    }
                                }
                            }
                            else if (!gotFevOrMvv)
                            {
                                // Reached for the first admitted user-picked test while no pick
                                // has been taken. Its secondary parameters, including EV, EV%,
                                // time to PEF and peak time, overwrite whatever earlier tests
                                // supplied. The flag set below then freezes them, so the user pick
                                // decides these values wherever it sits in the list.
                                fef2575 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef2575).Value);
                                met2575 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Met2575).Value);
                                fef25 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef25).Value);
                                fef50 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef50).Value);
                                fef75 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef75).Value);
                                fev075 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev075).Value);
                                fev3 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev3).Value);
                                fev6 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev6).Value);
                                fet = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fet).Value);
                                fiv1 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fiv1).Value);
                                fivc = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fivc).Value);
                                ev = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Ev).Value);
                                // EV% again uses this user-picked test's own FVC as divisor.
                                ev_perc = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Ev).Value) / Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fvc).Value) * 100.0;
                                try
                                {
                                    time_to_pef = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.TimeToPef).Value);
                                }
                                catch
                                {
                                }
                                try
                                {
                                    peakTime = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.PeakTime).Value);
                                }
                                catch
                                {
                                }
                                pif = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Pif).Value);
                                var a6 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fivc).Value);
                                var b6 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fiv1).Value);
                                var ex6 = a6 + b6;
                                fif25 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif25).Value);
                                fif50 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif50).Value);
                                if (spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif75) != null)
                                    fif75 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif75).Value);
                                // The same FIVC + FIV1 gate as above keeps earlier ratios when
                                // this test has no inspiratory volumes.
                                if (ex6 > 0.0)
                                {
                                    r50 = fif50 / fef50 * 100.0;
                                    fir = fiv1 / fivc * 100.0;
                                }                               
                                // Freezing the secondary parameters here means a second
                                // user-picked test later in the list changes nothing.
                                gotFevOrMvv = true;
                            }
                            if (checker.IsGoodOrShortQuality(spirometryForcedTest))
                            {
                                num += 1;
                            }
                        }
                    }
                    else if (checker.IsGoodOrShortQuality(spirometryForcedTest) || forceAccOrgAnyA)
                    {
                        // Pre-2019 path. The whole test is admitted by its grade or the stage-wide
                        // all-bad flag. FEV1, FVC and PEF are then maximised with no per-parameter
                        // flags, and MVV again follows the FEV1 winner.
                        if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev1).Value) > fev1)
                        {
                            fev1 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev1).Value);
                            mvv = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Mvv).Value);
                        }
                        // As on the ATS-2019 path, the curve of each new FVC maximum replaces the
                        // collected live data.
                        if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fvc).Value) > fvc)
                        {
                            fvc = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fvc).Value);
                            list2.Clear();
                            list2.AddRange(spirometryForcedTest.LiveData);
                            list.Clear();
                            list.AddRange(spirometryForcedTest.LiveData);
                        }
                        if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Pef).Value) > pef)
                            pef = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Pef).Value);

                        // The secondary-parameter logic repeats the ATS-2019 version, except that
                        // its one-blow copies never read peak time. The composite stores peak time
                        // only under ATS-2019 anyway.
                        if (!gotFevOrMvv && !spirometryForcedTest.IsUserBest)
                        {
                            if (_bestCriteria == ForcedBestCriteria.IndividualBest)
                            {
                                if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef2575).Value) > fef2575)
                                    fef2575 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef2575).Value);
                                if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Met2575).Value) > met2575)
                                    met2575 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Met2575).Value);
                                if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef25).Value) > fef25)
                                    fef25 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef25).Value);
                                if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef50).Value) > fef50)
                                    fef50 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef50).Value);
                                if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef75).Value) > fef75)
                                    fef75 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef75).Value);
                                if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev075).Value) > fev075)
                                    fev075 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev075).Value);
                                if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev3).Value) > fev3)
                                    fev3 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev3).Value);
                                if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev6).Value) > fev6)
                                    fev6 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev6).Value);
                                if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fet).Value) > fet)
                                    fet = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fet).Value);
                                if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fiv1).Value) > fiv1)
                                    fiv1 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fiv1).Value);
                                if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fivc).Value) > fivc)
                                    fivc = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fivc).Value);
                                if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Pif).Value) > pif)
                                    pif = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Pif).Value);
                                if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif25).Value) > fif25)
                                    fif25 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif25).Value);
                                if (Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif50).Value) > fif50)
                                    fif50 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif50).Value);
                                if (spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif75) != null && Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif75).Value) > fif75)
                                    fif75 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif75).Value);
                                // Same running-maxima ratios as before: FIF50 4.2 over FEF50 3.5
                                // gives R50 120.
                                if (fiv1 > 0.0)
                                {
                                    r50 = fif50 / fef50 * 100.0;
                                    fir = fiv1 / fivc * 100.0;
                                }
                            }
                            else if (GetMeasurementUsedForBest(spirometryForcedTest) > fev1fvcBest)
                            {
                                // Strict > keeps the earlier test's secondary values on a tie in
                                // ranking value.
                                fev1fvcBest = GetMeasurementUsedForBest(spirometryForcedTest);
                                fef2575 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef2575).Value);
                                met2575 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Met2575).Value);
                                fef25 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef25).Value);
                                fef50 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef50).Value);
                                fef75 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef75).Value);
                                fev075 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev075).Value);
                                fev3 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev3).Value);
                                fev6 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev6).Value);
                                fet = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fet).Value);
                                fiv1 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fiv1).Value);
                                fivc = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fivc).Value);
                                ev = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Ev).Value);
                                // Example: EV 0.2 with this test's FVC 4.0 gives EV% 5.0.
                                ev_perc = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Ev).Value) / Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fvc).Value) * 100.0;
                                try
                                {
                                    time_to_pef = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.TimeToPef).Value);
                                }
                                catch
                                {
                                }
                                // PIF is taken from the top-ranked blow rather than maximised,
                                // unlike under IndividualBest criteria.
                                pif = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Pif).Value);
                                var a7 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fivc).Value);
                                var b7 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fiv1).Value);
                                var ex7 = a7 + b7;
                                fif25 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif25).Value);
                                fif50 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif50).Value);
                                if (spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif75) != null)
                                    fif75 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif75).Value);
                                if (ex7 > 0.0)
                                {
                                    r50 = fif50 / fef50 * 100.0;
                                    fir = fiv1 / fivc * 100.0;
                                }
                            }
                            
                        }
                        else if (!gotFevOrMvv)
                        {
                            // The user-picked test overwrites and freezes the secondary parameters
                            // exactly as on the ATS-2019 path.
                            fef2575 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef2575).Value);
                            met2575 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Met2575).Value);
                            fef25 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef25).Value);
                            fef50 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef50).Value);
                            fef75 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fef75).Value);
                            fev075 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev075).Value);
                            fev3 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev3).Value);
                            fev6 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fev6).Value);
                            fet = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fet).Value);
                            fiv1 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fiv1).Value);
                            fivc = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fivc).Value);
                            ev = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Ev).Value);
                            ev_perc = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Ev).Value) / Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fvc).Value) * 100.0;
                            try
                            {
                                time_to_pef = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.TimeToPef).Value);
                            }
                            catch
                            {
                            }
                            pif = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Pif).Value);
                            var a8 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fivc).Value);
                            var b8 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fiv1).Value);
                            var ex8 = a8 + b8;
                            fif25 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif25).Value);
                            fif50 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif50).Value);
                            if (spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif75) != null)
                                fif75 = Convert.ToDouble(spirometryForcedTest.GetMeasurement(SpirometryParameter.Fif75).Value);
                            if (ex8 > 0.0)
                            {
                                r50 = fif50 / fef50 * 100.0;
                                fir = fiv1 / fivc * 100.0;
                            }
 
                            gotFevOrMvv = true;
                        }
                        if (checker.IsGoodOrShortQuality(spirometryForcedTest))
                        {
                            num += 1;
                        }
                    }
                }
            }
            // The composite is flagged IndividualBest, so the stage filters in this class that
            // skip IndividualBest tests would ignore it if it were stored, and GetIndBestTest
            // would find it. The stage is narrowed to ushort.
            result.Type = TestType.ForcedSpirometry;
            result.IsBest = BestCriteria.IndividualBest;
            result.Stage = (ushort)stage;
            result.ExaminationId = _examination.Id;
            // The timestamp is the build time, not the time of any blow it draws on.
            result.DateTime = DateTime.Now;
            result.AtsQuality = quality;
            // AddMeasurement is called for every parameter including zeros, so the composite
            // always carries the full set. GetIndBestValues, by contrast, omits a zero time to PEF
            // or peak time.
            result.AddMeasurement(SpirometryParameter.Fev075, fev075);
            result.AddMeasurement(SpirometryParameter.Fev1, fev1);
            result.AddMeasurement(SpirometryParameter.Fev3, fev3);
            result.AddMeasurement(SpirometryParameter.Fev6, fev6);
            result.AddMeasurement(SpirometryParameter.Fvc, fvc);
            result.AddMeasurement(SpirometryParameter.Pef, pef);
            result.AddMeasurement(SpirometryParameter.Fef25, fef25);
            result.AddMeasurement(SpirometryParameter.Fef50, fef50);
            result.AddMeasurement(SpirometryParameter.Fef75, fef75);
            result.AddMeasurement(SpirometryParameter.Fef2575, fef2575);
            result.AddMeasurement(SpirometryParameter.Fiv1, fiv1);
            result.AddMeasurement(SpirometryParameter.Fivc, fivc);
            result.AddMeasurement(SpirometryParameter.Pif, pif);
            result.AddMeasurement(SpirometryParameter.Fif25, fif25);
            result.AddMeasurement(SpirometryParameter.Fif50, fif50);
            result.AddMeasurement(SpirometryParameter.Fif75, fif75);
            result.AddMeasurement(SpirometryParameter.Met2575, met2575);
            result.AddMeasurement(SpirometryParameter.Fet, fet);
            result.AddMeasurement(SpirometryParameter.Ev, ev);
            result.AddMeasurement(SpirometryParameter.EvPerc, ev_perc);
            result.AddMeasurement(SpirometryParameter.TimeToPef, time_to_pef);
            // Peak time is stored only under ATS-2019, matching the branches that read it.
            if (_useAts2019)
            {
                result.AddMeasurement(SpirometryParameter.PeakTime, peakTime);
            }
            // Ratios are derived from the merged values, so they can combine parameters from
            // different blows: FEV1 3.2 and FVC 4.0 give FEV1/FVC 80. With FVC or FEV6 at 0,
            // double division gives infinity or NaN and does not throw.
            result.AddMeasurement(SpirometryParameter.Fev075Fvc, fev075 / fvc * 100.0);
            result.AddMeasurement(SpirometryParameter.Fev1Fvc, fev1 / fvc * 100.0);
            result.AddMeasurement(SpirometryParameter.Fev3Fvc, fev3 / fvc * 100.0);
            result.AddMeasurement(SpirometryParameter.Fev075Fev6, fev075 / fev6 * 100.0);
            result.AddMeasurement(SpirometryParameter.Fev1Fev6, fev1 / fev6 * 100.0);
            result.AddMeasurement(SpirometryParameter.Fef50Fvc, fef50 / fvc * 100.0);
            result.AddMeasurement(SpirometryParameter.Fef2575Fvc, fef2575 / fvc * 100.0);
            // FIR and R50 are stored as last computed in the loop, not derived again from the
            // merged FIV1, FIVC, FIF50 and FEF50.
            result.AddMeasurement(SpirometryParameter.Fir, fir);
            result.AddMeasurement(SpirometryParameter.R50, r50);
            result.AddMeasurement(SpirometryParameter.Mvv, mvv);
            // Only the first list becomes LiveData. When no test set an FVC maximum it is an empty
            // list, never null.
            result.LiveData = list;
            return result;
        }

        /// <summary>
        /// Looks up a stored IndividualBest test for the stage and type. It takes the first one in
        /// collection order and returns null when there is none. Unlike the other lookups, it does
        /// not filter out excluded tests.
        /// </summary>
        public ITest GetIndBestTest(int stage, TestType testType)
        {
            return _examination.Tests.Where(t => t.Type == testType).ToList().FirstOrDefault(t => t.IsBest == BestCriteria.IndividualBest && t.Stage == stage);
        }

        /// <summary>
        /// Builds a temporary test holding the stage's best comparison values. It leaves out
        /// IndividualBest entries, excluded tests and the test whose DateTime equals thisTestTime,
        /// so a blow is compared only against the others. Forced tests yield the largest FVC, FEV1
        /// and PEF; any other type is handled as relaxed and yields the largest EVC.
        /// </summary>
        public ITest GetVarCompareValues(int stage, TestType testType, DateTime thisTestTime)
        {
            var pef = 0.0;
            var fev = 0.0;
            var fvc = 0.0;
            var vc = 0.0;
            // Stays true while no test passes the quality rule. If it is still true after the
            // first pass, a second pass takes maxima over all tests, so the comparison is not left
            // at 0.
            bool forceNumberOfTestsInfo = true;
            var testsInThisStage = _examination.Tests.Where(t => t.Stage == stage && t.Type == testType && t.IsBest != BestCriteria.IndividualBest && t.DateTime != thisTestTime && !t.Excluded).ToList();
            var itemCount = testsInThisStage.Count;
            var currentCount = 0;
            if (testType == TestType.ForcedSpirometry)
            {
                // A fresh forced test carries only the three comparison values and the ATS-2019
                // switch; it is not added to the examination.
                var result = new SpirometryForcedTest();
                result.IsAts2019 = _useAts2019;
                foreach (SpirometryForcedTest test in testsInThisStage)
                {
                    currentCount++;

                    if (_useAts2019)
                    {
                        // ATS-2019: any one of the four acceptable/usable flags shows that
                        // qualified data exists, which turns off the fallback pass.
                        if (test.IsFev1Acceptable || test.IsFev1Usable || test.IsFvcAcceptable || test.IsFvcUsable)
                        {
                            if (currentCount <= itemCount)
                            {
                                forceNumberOfTestsInfo = false;
                            }
                        }
                        if (test.Stage == stage)
                        {
                            // FVC and FEV1 are maximised separately, each only over tests whose
                            // own flag for that parameter is acceptable or usable, so the two may
                            // come from different blows.
                            if (test.IsFvcAcceptable || test.IsFvcUsable)
                            {
                                if (currentCount <= itemCount)
                                {
                                    if (test.GetMeasurement(SpirometryParameter.Fvc).Value > fvc)
                                        fvc = test.GetMeasurement(SpirometryParameter.Fvc).Value;
                                }
                            }
                        }
                        if (test.Stage == stage && (test.IsFev1Acceptable || test.IsFev1Usable))
                        {
                            if (currentCount <= itemCount)
                            {
                                if (test.GetMeasurement(SpirometryParameter.Fev1).Value > fev)
                                    fev = test.GetMeasurement(SpirometryParameter.Fev1).Value;
                            }
                        }
                    }
                    else
                    {
                        // Pre-2019: only tests graded GoodBlow count, for both FVC and FEV1 and
                        // for turning off the fallback.
                        if (test.AtsQuality == AtsQualityFlags.GoodBlow)
                        {
                            if (currentCount <= itemCount)
                                forceNumberOfTestsInfo = false;
                        }
                        if (test.Stage == stage && test.AtsQuality == AtsQualityFlags.GoodBlow)
                        {
                            if (currentCount <= itemCount)
                            {
                                if (test.GetMeasurement(SpirometryParameter.Fvc).Value > fvc)
                                    fvc = test.GetMeasurement(SpirometryParameter.Fvc).Value;
                                if (test.GetMeasurement(SpirometryParameter.Fev1).Value > fev)
                                    fev = test.GetMeasurement(SpirometryParameter.Fev1).Value;
                            }
                        }
                    }

                    // PEF is a maximum over every counted test, whatever its grade or flags.
                    if (test.GetMeasurement(SpirometryParameter.Pef).Value > pef)
                    {
                        if (currentCount <= itemCount)
                            pef = test.GetMeasurement(SpirometryParameter.Pef).Value;
                    }
                }

                // Fallback when no test qualified: FVC, FEV1 and PEF are maximised across all
                // tests. Example: two blows, neither usable, with FVC 3.8 and 4.0; the first pass
                // leaves FVC at 0, and this pass sets 4.0.
                if (forceNumberOfTestsInfo == true)
                {
                    currentCount = 0;
                    foreach (SpirometryForcedTest test in testsInThisStage)
                    {
                        currentCount++;
                        if (test.Stage == stage)
                        {
                            if (currentCount <= itemCount)
                            {
                                if (test.GetMeasurement(SpirometryParameter.Fvc).Value > fvc)
                                    fvc = test.GetMeasurement(SpirometryParameter.Fvc).Value;
                                if (test.GetMeasurement(SpirometryParameter.Fev1).Value > fev)
                                    fev = test.GetMeasurement(SpirometryParameter.Fev1).Value;
                                if (test.GetMeasurement(SpirometryParameter.Pef).Value > pef)
                                    pef = test.GetMeasurement(SpirometryParameter.Pef).Value;
                            }
                        }

                    }
                }

                // With no other tests in the stage, all three values are 0.
                result.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fvc, fvc));
                result.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fev1, fev));
                result.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Pef, pef));
                return result;
            }
            
                // Non-forced types: the foreach casts each test to SpirometryRelaxedTest, so this
                // path expects relaxed tests. No quality check applies.
                var result2 = new SpirometryRelaxedTest();
                foreach (SpirometryRelaxedTest test in testsInThisStage)
                {
                    currentCount++;
                    if (test.Stage == stage)
                    {
                        if (currentCount <= itemCount)
                        {
                            if (test.GetMeasurement(SpirometryParameter.Evc).Value > vc)
                                vc = test.GetMeasurement(SpirometryParameter.Evc).Value;
                        }
                    }
                }
                 // The largest EVC is stored under both Evc and Vc, so callers reading either
                 // parameter get the same value.
                 result2.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Evc, vc));
                 result2.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Vc, vc));

                return result2;
           


           
        }

        /// <summary>
        /// Returns the stored IndividualBest test for the stage when one exists. Otherwise it
        /// computes a composite much like CreateIndividualBestForStage, but without live data,
        /// without the measurement-count filter and without setting AtsQuality, and returns it
        /// without adding it to the examination. testType affects only the stored lookup; the
        /// computed path always reads forced tests.
        /// </summary>
        public ITest GetIndBestValues(int stage, TestType testType)
        {
           
            var indBestTest = GetIndBestTest(stage, testType);
            // The computation runs only when nothing is stored, so a stored composite is returned
            // as is, even if the stage's tests have changed since.
            if (indBestTest == null)
            {
                var fev075 = 0.0;
                var fev1 = 0.0;
                var fev3 = 0.0;
                var fev6 = 0.0;
                var fvc = 0.0;
                var pef = 0.0;
                var fef25 = 0.0;
                var fef50 = 0.0;
                var fef75 = 0.0;
                var fef2575 = 0.0;
                var met2575 = 0.0;
                var fet = 0.0;
                var fiv1 = 0.0;
                var fivc = 0.0;
                var pif = 0.0;
                var fif25 = 0.0;
                var fif50 = 0.0;
                var fif75 = 0.0;
                var fev1fvcBest = 0.0;
                var r50 = 0.0;
                var fir = 0.0;
                var mvv = 0.0;
                var ev = 0.0;
                var ev_perc = 0.0;
                var time_to_pef = 0.0;
                var peakTime = 0.0;
                bool gotFevOrMvv = false;
                // Same filter as CreateIndividualBestForStage, but tests with one or no
                // measurement are kept here.
                var testsInThisStage = _examination.Tests.Where(t => t.Stage == stage && t.Type == TestType.ForcedSpirometry && t.IsBest != BestCriteria.IndividualBest && !t.Excluded).ToList();

                var checker = new SpirometryForcedTestAtsQualityAssesor(false);
                var assesor = new AllTestsInStageBadQualityChecker(checker, false);

                var forceAccOrgAnyA = assesor.AllTestsAreBadInStage(_examination, TestType.ForcedSpirometry, stage);
                var forceAccOrgAnyFvc = assesor.AllFvcAreBadInStage(_examination, TestType.ForcedSpirometry, stage);
                var forceAccOrgAnyFev1 = assesor.AllFev1AreBadInStage(_examination, TestType.ForcedSpirometry, stage);

                var num = 0;
                // Stays true only while the loop has seen no test at all; it decides whether null
                // or a composite is returned.
                var noResults = true;
                foreach (SpirometryForcedTest test in testsInThisStage)
                {
                    if (_useAts2019)
                    {
                        // ATS-2019: unlike CreateIndividualBestForStage, there is no gate on the
                        // test as a whole. Every test can supply PEF and the secondary parameters,
                        // while FEV1 and FVC still need their acceptable/usable flags or the
                        // matching stage-wide flag.
                        var one = (test.IsFev1Acceptable || test.IsFev1Usable || forceAccOrgAnyFev1);

                            if (one && Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev1).Value) > fev1)
                            {
                                fev1 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev1).Value);
                                mvv = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Mvv).Value);

                            }
                            if ((test.IsFvcAcceptable || test.IsFvcUsable || forceAccOrgAnyFvc) && Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fvc).Value) > fvc)
                            {
                                fvc = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fvc).Value);
                                // FET starts from the highest-FVC test. The secondary-parameter
                                // code below may then raise it (IndividualBest) or overwrite it
                                // with the top-ranked or user-picked test's value.
                                fet = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fet).Value);

                            }
                      
                       

                        if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Pef).Value) > pef)
                            pef = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Pef).Value);

                        // Secondary parameters follow the same three-way rule as the composite
                        // builder: separate maxima under IndividualBest, a one-blow copy from the
                        // top-ranked test otherwise, and a freezing copy from the first
                        // user-picked test.
                        if (!gotFevOrMvv && !test.IsUserBest)
                        {
                            if (_bestCriteria == ForcedBestCriteria.IndividualBest)
                            {
                                if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef2575).Value) > fef2575)
                                    fef2575 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef2575).Value);
                                if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Met2575).Value) > met2575)
                                    met2575 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Met2575).Value);
                                if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef25).Value) > fef25)
                                    fef25 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef25).Value);
                                if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef50).Value) > fef50)
                                    fef50 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef50).Value);
                                if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef75).Value) > fef75)
                                    fef75 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef75).Value);
                                if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev075).Value) > fev075)
                                    fev075 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev075).Value);
                                if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev3).Value) > fev3)
                                    fev3 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev3).Value);
                                if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev6).Value) > fev6)
                                    fev6 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev6).Value);
                                if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fet).Value) > fet)
                                    fet = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fet).Value);
                                if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fiv1).Value) > fiv1)
                                    fiv1 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fiv1).Value);
                                if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fivc).Value) > fivc)
                                    fivc = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fivc).Value);
                                if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Pif).Value) > pif)
                                    pif = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Pif).Value);
                                if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif25).Value) > fif25)
                                    fif25 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif25).Value);
                                if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif50).Value) > fif50)
                                    fif50 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif50).Value);
                                if (test.GetMeasurement(SpirometryParameter.Fif75) != null && Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif75).Value) > fif75)
                                    fif75 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif75).Value);
                                // As in the builder, the ratios use running maxima and are
                                // refreshed once any test has had a positive FIV1.
                                if (fiv1 > 0.0)
                                {
                                    r50 = fif50 / fef50 * 100.0;
                                    fir = fiv1 / fivc * 100.0;
                                }
                            }
                            else if (GetMeasurementUsedForBest(test) > fev1fvcBest)
                            {
                                fev1fvcBest = GetMeasurementUsedForBest(test);
                                fef2575 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef2575).Value);
                                met2575 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Met2575).Value);
                                fef25 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef25).Value);
                                fef50 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef50).Value);
                                fef75 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef75).Value);
                                fev075 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev075).Value);
                                fev3 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev3).Value);
                                fev6 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev6).Value);
                                fet = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fet).Value);
                                fiv1 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fiv1).Value);
                                fivc = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fivc).Value);
                                ev = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Ev).Value);
                                // EV% divides by this test's FVC: EV 0.16 with FVC 3.2 gives 5.0.
                                ev_perc = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Ev).Value) / Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fvc).Value) * 100.0;
                                try
                                { 
                                    // A failure to read time to PEF or peak time is swallowed, and
                                    // the earlier value is kept.
                                    time_to_pef = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.TimeToPef).Value);

                                }
                                catch
                                {
                                }                               
                                try
                                { 
                                    peakTime = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.PeakTime).Value);

                                }
                                catch
                                {
                                }
                                pif = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Pif).Value);
                                var a1 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fivc).Value);
                                var b1 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fiv1).Value);
                                var ex1 = a1 + b1;
                                fif25 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif25).Value);
                                fif50 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif50).Value);
                                if (test.GetMeasurement(SpirometryParameter.Fif75) != null)
                                    fif75 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif75).Value);
                                if (ex1 > 0.0)
                                {
                                    r50 = fif50 / fef50 * 100.0;
                                    fir = fiv1 / fivc * 100.0;
                                }
                            }
                        }
                        else if (!gotFevOrMvv)
                        {
                            // The first user-picked test overwrites all secondary parameters,
                            // including EV and timings, and the flag set below blocks any later
                            // change to them.
                            fef2575 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef2575).Value);
                            met2575 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Met2575).Value);
                            fef25 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef25).Value);
                            fef50 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef50).Value);
                            fef75 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef75).Value);
                            fev075 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev075).Value);
                            fev3 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev3).Value);
                            fev6 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev6).Value);
                            fet = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fet).Value);
                            fiv1 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fiv1).Value);
                            fivc = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fivc).Value);
                            ev = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Ev).Value);
                            ev_perc = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Ev).Value) / Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fvc).Value) * 100.0;
                            try
                            {
                                time_to_pef = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.TimeToPef).Value);

                            }
                            catch
                            {
                            }                            
                            try
                            {
                                peakTime = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.PeakTime).Value);

                            }
                            catch
                            {
                            }
                            pif = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Pif).Value);
                            var a2 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fivc).Value);
                            var b2 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fiv1).Value);
                            var ex2 = a2 + b2;
                            fif25 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif25).Value);
                            fif50 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif50).Value);
                            if (test.GetMeasurement(SpirometryParameter.Fif75) != null)
                                fif75 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif75).Value);
                            if (ex2 > 0.0)
                            {
                                r50 = fif50 / fef50 * 100.0;
                                fir = fiv1 / fivc * 100.0;
                            }

                            gotFevOrMvv = true;
                        }

                        if (checker.IsGoodOrShortQuality(test))
                        {
                            num++;
                        }

                        // Every ATS-2019 test clears noResults, even one that contributed nothing,
                        // so a composite is built whenever the stage has any test.
                        noResults = false;
                    }
                    else
                    {
                        // Pre-2019 path: a test must be good or short quality, or the stage must
                        // be all bad, before it supplies any value.
                        if (checker.IsGoodOrShortQuality(test) || forceAccOrgAnyA)
                        {
                            if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev1).Value) > fev1)
                            {
                                fev1 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev1).Value);
                                mvv = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Mvv).Value);

                            }
                            // FET again starts from the highest-FVC admitted test and may be
                            // changed by the secondary-parameter code below.
                            if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fvc).Value) > fvc)
                            {
                                fvc = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fvc).Value);
                                fet = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fet).Value);

                            }
                            if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Pef).Value) > pef)
                                pef = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Pef).Value);

                            if (!gotFevOrMvv && !test.IsUserBest)
                            {
                                if (_bestCriteria == ForcedBestCriteria.IndividualBest)
                                {
                                    if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef2575).Value) > fef2575)
                                        fef2575 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef2575).Value);
                                    if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Met2575).Value) > met2575)
                                        met2575 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Met2575).Value);
                                    if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef25).Value) > fef25)
                                        fef25 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef25).Value);
                                    if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef50).Value) > fef50)
                                        fef50 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef50).Value);
                                    if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef75).Value) > fef75)
                                        fef75 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef75).Value);
                                    if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev075).Value) > fev075)
                                        fev075 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev075).Value);
                                    if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev3).Value) > fev3)
                                        fev3 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev3).Value);
                                    if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev6).Value) > fev6)
                                        fev6 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev6).Value);
                                    if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fet).Value) > fet)
                                        fet = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fet).Value);
                                    if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fiv1).Value) > fiv1)
                                        fiv1 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fiv1).Value);
                                    if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fivc).Value) > fivc)
                                        fivc = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fivc).Value);
                                    if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Pif).Value) > pif)
                                        pif = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Pif).Value);
                                    if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif25).Value) > fif25)
                                        fif25 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif25).Value);
                                    if (Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif50).Value) > fif50)
                                        fif50 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif50).Value);
                                    if (test.GetMeasurement(SpirometryParameter.Fif75) != null && Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif75).Value) > fif75)
                                        fif75 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif75).Value);
                                    if (fiv1 > 0.0)
                                    {
                                        r50 = fif50 / fef50 * 100.0;
                                        fir = fiv1 / fivc * 100.0;
                                    }
                                }
                                else if (GetMeasurementUsedForBest(test) > fev1fvcBest)
                                {
                                    fev1fvcBest = GetMeasurementUsedForBest(test);
                                    fef2575 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef2575).Value);
                                    met2575 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Met2575).Value);
                                    fef25 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef25).Value);
                                    fef50 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef50).Value);
                                    fef75 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef75).Value);
                                    fev075 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev075).Value);
                                    fev3 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev3).Value);
                                    fev6 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev6).Value);
                                    fet = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fet).Value);
                                    fiv1 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fiv1).Value);
                                    fivc = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fivc).Value);
                                    ev = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Ev).Value);
                                    ev_perc = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Ev).Value) / Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fvc).Value) * 100.0;

                                    // This copy reads TimeToPef through a null check as well as a
                                    // try block, so a missing measurement leaves the earlier
                                    // value.
                                    try
                                    {
                                        var x = test.GetMeasurement(SpirometryParameter.TimeToPef);
                                        if(x != null)
                                            time_to_pef = Convert.ToDouble(x.Value);
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        peakTime = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.PeakTime).Value);

                                    }
                                    catch
                                    {
                                    }
                                    pif = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Pif).Value);
                                    var a3 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fivc).Value);
                                    var b3 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fiv1).Value);
                                    var ex3 = a3 + b3;
                                    fif25 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif25).Value);
                                    fif50 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif50).Value);
                                    if (test.GetMeasurement(SpirometryParameter.Fif75) != null)
                                        fif75 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif75).Value);
                                    if (ex3 > 0.0)
                                    {
                                        r50 = fif50 / fef50 * 100.0;
                                        fir = fiv1 / fivc * 100.0;
                                    }
                                }
                              
                            }
                            else if (!gotFevOrMvv)
                            {
                                // Same freezing copy from the user-picked test as on the ATS-2019
                                // path.
                                fef2575 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef2575).Value);
                                met2575 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Met2575).Value);
                                fef25 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef25).Value);
                                fef50 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef50).Value);
                                fef75 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fef75).Value);
                                fev075 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev075).Value);
                                fev3 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev3).Value);
                                fev6 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fev6).Value);
                                fet = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fet).Value);
                                fiv1 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fiv1).Value);
                                fivc = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fivc).Value);
                                ev = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Ev).Value);
                                ev_perc = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Ev).Value) / Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fvc).Value) * 100.0;
                                try
                                {
                                    time_to_pef = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.TimeToPef).Value);
                                }
                                catch
                                {
                                }
                                try
                                {
                                    peakTime = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.PeakTime).Value);

                                }
                                catch
                                {
                                }
                                pif = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Pif).Value);
                                var a4 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fivc).Value);
                                var b4 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fiv1).Value);
                                var ex4 = a4 + b4;
                                fif25 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif25).Value);
                                fif50 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif50).Value);
                                if (test.GetMeasurement(SpirometryParameter.Fif75) != null)
                                    fif75 = Convert.ToDouble(test.GetMeasurement(SpirometryParameter.Fif75).Value);
                                if (ex4 > 0.0)
                                {
                                    r50 = fif50 / fef50 * 100.0;
                                    fir = fiv1 / fivc * 100.0;
                                }

                                gotFevOrMvv = true;
                            }
                            if (checker.IsGoodOrShortQuality(test))
                            {
                                num++;
                            }
                        }

                        // noResults is cleared for every test, including ones the grade gate
                        // rejected. A stage whose tests all failed the gate therefore still yields
                        // a composite, with zero values.
                        noResults = false;
                    }
                }
               
                // A composite exists only when the stage had at least one test; otherwise
                // indBestTest is still null from the lookup.
                if (!noResults)
                {
                    // Only the later assignment of each pair takes effect. The composite is typed
                    // ForcedSpirometry, flagged IndividualBest, given this stage and examination
                    // id, and stamped with the current time.
                    indBestTest = new SpirometryForcedTest();
                    indBestTest.Type = TestType.Unknown;
                    indBestTest.Type = TestType.ForcedSpirometry;
                    indBestTest.IsBest = BestCriteria.None;
                    indBestTest.IsBest = BestCriteria.IndividualBest;
                    indBestTest.Stage = 0;
                    indBestTest.Stage = (ushort)stage;
                    indBestTest.ExaminationId = 0;
                    indBestTest.ExaminationId = _examination.Id;
                    indBestTest.DateTime = default(DateTime);
                    indBestTest.DateTime = DateTime.Now;
                    indBestTest.IsAts2019 = _useAts2019;
                    // Measurements are added directly to the collection rather than through
                    // AddMeasurement, and MVV follows the FEV1 winner as before.
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fev075, fev075));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fev1, fev1));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fev3, fev3));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fev6, fev6));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fvc, fvc));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Pef, pef));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fef25, fef25));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fef50, fef50));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fef75, fef75));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fef2575, fef2575));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fiv1, fiv1));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fivc, fivc));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Pif, pif));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fif25, fif25));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fif50, fif50));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fif75, fif75));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Met2575, met2575));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fet, fet));
                    // Ratios use the merged values: FEV1 2.8 with FEV6 3.5 gives FEV1/FEV6 80. A
                    // zero FVC or FEV6 gives infinity or NaN under double division.
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fev075Fvc, fev075 / fvc * 100.0));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fev1Fvc, fev1 / fvc * 100.0));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fev3Fvc, fev3 / fvc * 100.0));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fev075Fev6, fev075 / fev6 * 100.0));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fev1Fev6, fev1 / fev6 * 100.0));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fef50Fvc, fef50 / fvc * 100.0));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fef2575Fvc, fef2575 / fvc * 100.0));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Fir, fir));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.R50, r50));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Mvv, mvv));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.Ev, ev));
                    indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.EvPerc, ev_perc));
                    // Time to PEF and peak time are added only when positive, so callers must
                    // handle their absence. Peak time can appear here even for pre-2019 data,
                    // because this method reads it on both paths.
                    if (time_to_pef > 0)
                    {
                        indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.TimeToPef, time_to_pef));
                    }
                    if (peakTime > 0)
                    {
                        indBestTest.Measurements.Add(new SpirometryMeasurement(SpirometryParameter.PeakTime, peakTime));
                    }
                    
                }
            }
            // Either the stored test, a new composite, or null when the stage had no non-excluded
            // forced test.
            return indBestTest;
        }
        /// <summary>
        /// Returns the first non-excluded test of the type flagged with any best criteria other
        /// than IndividualBest in the stage, so a UserBest pick is returned directly. When none is
        /// flagged but any non-excluded test of the type exists in any stage, it recomputes. Forced
        /// tests go through a new calculator with IndividualBest criteria, and relaxed tests
        /// through RelaxedBestTestCalculator with Vc; other types yield null.
        /// </summary>
        public ITest GetBestTest(int stage, TestType testType)
        {
            List<ITest> list = this._examination.Tests.Where((t) => t.Type == testType && !t.Excluded).ToList();
            ITest _ITest = list.FirstOrDefault(t => t.IsBest != BestCriteria.None && t.Stage == stage && t.IsBest != BestCriteria.IndividualBest);

            // list.Count covers every stage, so the recomputation can run for a stage with no
            // tests; SetBestTestForStage then returns null.
            if (_ITest == null && list.Count > 0)
            {
                if (testType == TestType.ForcedSpirometry)
                {
                    // The nested calculator runs SetBestTestForStage without live testing. It
                    // resets the stage's ranked tests to None and flags none of them, except that
                    // a test with IsUserBest is stamped UserBest. It returns the composite, not a
                    // stored test, so calling GetBestTest can change flags on the examination.
                    ForcedBestTestCalculator bestCalculator = new ForcedBestTestCalculator(this._examination, ForcedBestCriteria.IndividualBest);
                    _ITest = bestCalculator.SetBestTestForStage(stage, false);
                }
                else if (testType == TestType.RelaxedSpirometry)
                {
                    // Relaxed tests are ranked by VC through the relaxed calculator, without live
                    // testing.
                    RelaxedBestTestCalculator bestCalculator2 = new RelaxedBestTestCalculator(this._examination, RelaxedBestCriteria.Vc);
                    _ITest = bestCalculator2.SetBestTestForStage(stage, false);
                }
            }

            return _ITest;
        }
        /// <summary>
        /// True when FEV1 or FVC is acceptable or usable. The ATS-2019 ranking gate uses it so that
        /// a test with usable data can be ranked even when IsGoodOrShortQuality is false.
        /// </summary>
        private bool testHasUsableResult(ITest test)
        {
            return test.IsFev1Acceptable ||
                test.IsFev1Usable ||
                test.IsFvcAcceptable ||
                test.IsFvcUsable;
        }
    }
}
