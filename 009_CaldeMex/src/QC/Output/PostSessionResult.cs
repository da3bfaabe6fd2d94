/*
 * Receives the reply to a posted session: the session-level result, a list of TrialResult, and pdf
 * and instructions strings.
 */
using System.Collections.Generic;

namespace CaldeMex.QC.Output
{
    public class PostSessionResult
    {
        public string study_id { get; set; }
        public string session_id { get; set; }
        public SessionResult session_result { get; set; }
        public List<TrialResult> trial_results { get; set; }
        public string pdf { get; set; }
        public string instructions { get; set; }
    }
}
