/*
 * Finds the examination a patient is working on for a given day. It fetches the patient's forced
 * and relaxed tests in a time window, takes the latest of each, chooses the later of the two and
 * loads that test's examination by ExaminationId. The same pair of test queries, over a 90-day
 * window, backs a check of when an under-18 patient was last tested.
 */
using SpiroConnect.Common.DataAccess;
using LorveTor.Business;
using System;
using System.Linq;

namespace SpiroConnect.DataServices
{
    public class ActiveExaminationLoader
    {
        private readonly IExaminationRepository examinationRepository;
        private readonly IForcedTestRepository forcedTestRepository;
        private readonly IRelaxedTestRepository relaxedTestRepository;

        public ActiveExaminationLoader(IExaminationRepository examinationRepository, IForcedTestRepository forcedTestRepository, IRelaxedTestRepository relaxedTestRepository)
        {
            this.examinationRepository = examinationRepository;
            this.forcedTestRepository = forcedTestRepository;
            this.relaxedTestRepository = relaxedTestRepository;
        }

        public IExamination LoadActiveExaminationFromDate(IPatient patient, DateTime dateTime)
        {
            // The window runs from midnight of the given day to midnight of the next day. For
            // example, 14:30 on a date gives 00:00 that date to 00:00 the next date.
            DateTime startDate = dateTime.Date;
            DateTime endDate = dateTime.Date.AddDays(1);
            ITest todaysMostRecentForcedTest = GetTodaysMostRecentForcedTestForPatient(patient, startDate, endDate);
            ITest todaysMostRecentRelaxedTest = GetTodaysMostRecentRelaxedTestForPatient(patient, startDate, endDate);

            if (todaysMostRecentForcedTest == null && todaysMostRecentRelaxedTest == null)
            {
                return null;
            }
            else
            {
                ITest todaysMostRecentTest = GetTodaysMostRecentTest(todaysMostRecentForcedTest, todaysMostRecentRelaxedTest);
                // The examination is found through the test, so an examination with no tests on
                // that day is never returned.
                return examinationRepository.GetById(todaysMostRecentTest.ExaminationId);
            }
        }

        /// <summary>
        /// Returns false only when the patient's Age is 18 or less, no forced or relaxed test falls
        /// in the window, and the patient was created before the window's start. Patients over 18
        /// always get true.
        /// </summary>
        public bool HasBeenTestedInLastThreeMonthsAndIsUnder18(IPatient patient)
        {
            //Ensures that reminders are not displayed for over 18 patients
            bool hasNotBeenTestedInLastThreeMonths = true;

            DateTime now = DateTime.Now;
            DateTime endDate = now.Date.AddDays(1);
            // Unlike the end date, the start keeps the time of day. At 10:00 now, the window
            // starts at 10:00 ninety days earlier and ends at the next midnight.
            DateTime startDate = now.AddDays(-90);

            if (patient.Age <= 18)
            {
                ITest todaysMostRecentForcedTest = GetTodaysMostRecentForcedTestForPatient(patient, startDate, endDate);
                ITest todaysMostRecentRelaxedTest = GetTodaysMostRecentRelaxedTestForPatient(patient, startDate, endDate);

                if (todaysMostRecentForcedTest == null && todaysMostRecentRelaxedTest == null)
                {
                    hasNotBeenTestedInLastThreeMonths = false;
                    // A patient created inside the window with no tests yet counts as true rather
                    // than false.
                    if (patient.DateCreated >= startDate)
                    {
                        //Has been created but never tested before, in last 3 months
                        //Needs to be reminded to test these patients,
                        //we can't check previous exam results so we'll have to test
                        //them when we can in the right age bands over time
                        hasNotBeenTestedInLastThreeMonths = true;
                    }
                }
            }

            return hasNotBeenTestedInLastThreeMonths;
        }

        private ITest GetTodaysMostRecentTest(ITest todaysMostRecentForcedTest, ITest todaysMostRecentRelaxedTest)
        {
            ITest todaysMostRecentTest;

            //If both are not null, take the test that was done most recently
            if (todaysMostRecentForcedTest != null && todaysMostRecentRelaxedTest != null)
            {
                // Using >= means the forced test wins when both have the same timestamp.
                todaysMostRecentTest = todaysMostRecentForcedTest.DateTime >= todaysMostRecentRelaxedTest.DateTime ? todaysMostRecentForcedTest : todaysMostRecentRelaxedTest;
            }
            else
            {
                //otherwise take the one that is not null
                todaysMostRecentTest = todaysMostRecentForcedTest == null ? todaysMostRecentRelaxedTest : todaysMostRecentForcedTest;
            }

            return todaysMostRecentTest;
        }

        private ITest GetTodaysMostRecentForcedTestForPatient(IPatient patient, DateTime startDate, DateTime endDate)
        {
            // Sorts newest first and returns null when the patient has no forced test in the
            // window; the relaxed version below works the same way.
            return forcedTestRepository.GetByPatientForDates(patient.PatientId, startDate, endDate).OrderByDescending(o => o.DateTime).FirstOrDefault();
        }

        private ITest GetTodaysMostRecentRelaxedTestForPatient(IPatient patient, DateTime startDate, DateTime endDate)
        {
            return relaxedTestRepository.GetByPatientForDates(patient.PatientId, startDate, endDate).OrderByDescending(o => o.DateTime).FirstOrDefault();
        }
    }
}
