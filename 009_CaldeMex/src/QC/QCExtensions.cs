using System;
using System.Linq;
using CaldeMex.QC.Inputs;
using LorveTor.Business.Spirometry;

namespace CaldeMex.QC
{
    /// <summary>
    /// Maps a spirometry examination onto the request body sent to the quality-control service.
    /// </summary>
    public static class QcExtensions
    {
        /// <summary>
        /// Only trials from the given stage go into the session, so each pre or post stage is
        /// graded separately.
        /// </summary>
        public static Session ToQcSession(this SpirometryExamination examination, uint stage)
        {
            Session session = new Session();
            session.session_id = examination.Id.ToString();
            // The analysis mode follows the examination's standard flag: "2019" when it is set,
            // otherwise "2005".
            if (examination.isAts2019)
            {
                session.analysis_mode = "2019";
            }else
            {
                session.analysis_mode = "2005";
            }

            foreach (SpirometryTest sp in examination.Tests)
            {
                // A trial is sent only if it is a recorded forced expiratory test (not the
                // composite individual-best test), marked best in some way, from this stage and
                // not excluded. If nothing matches, the session goes out with an empty trials list.
                if (sp.Type == LorveTor.Business.TestType.ForcedSpirometry && sp.IsBest != LorveTor.Business.BestCriteria.None && sp.IsBest != LorveTor.Business.BestCriteria.IndividualBest && sp.Stage == stage && !sp.Excluded)
                {
                    Trial newTrial = new Trial();
                    // Convert.ToInt32 throws OverflowException when the id is outside the int
                    // range.
                    newTrial.trial_id = Convert.ToInt32(sp.Id);
                    // Each sample is divided by a fixed factor, so the stored units are rescaled
                    // before sending. For example, Time 1500 becomes 1.5 and Flow 250 becomes 2.5.
                    newTrial.time = sp.LiveData.Select(ld => ld.Time / 1000.0).ToList();
                    newTrial.flow = sp.LiveData.Select(ld => ld.Flow / 100.0).ToList();
                    newTrial.volume = sp.LiveData.Select(ld => ld.Volume / 100.0).ToList();

                    // Only FVC, FEV1, PEF and TFE are sent. Each name is the upper-cased enum
                    // name, except the forced expiratory time (Fet), which the service names TFE.
                    foreach (SpirometryMeasurement m in sp.Measurements.Cast<SpirometryMeasurement>().Where(m => m.Parameter == LorveTor.Business.Spirometry.SpirometryParameter.Fvc ||
                                                                                                                m.Parameter == LorveTor.Business.Spirometry.SpirometryParameter.Fev1 ||
                                                                                                                m.Parameter == LorveTor.Business.Spirometry.SpirometryParameter.Pef||
                                                                                                                m.Parameter == LorveTor.Business.Spirometry.SpirometryParameter.Fet))
                    {
                        newTrial.parameters.Add(new Parameter()
                        {
                            name = m.Parameter == LorveTor.Business.Spirometry.SpirometryParameter.Fet ? "TFE" : m.Parameter.ToString().ToUpper(),
                            value = m.Value
                        });
                    }
                    session.trials.Add(newTrial);
                }
            }
            return session;

        }
    }

}
