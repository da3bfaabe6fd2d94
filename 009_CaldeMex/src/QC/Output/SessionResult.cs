/*
 * Holds the session-level part of a quality-control reply. Its numbers are nullable, so a JSON
 * null deserializes as null instead of throwing, while grades, scores and curves stay strings.
 */
namespace CaldeMex.QC.Output
{
    public class SessionResult
    {
        public double? best_trial_fev1 { get; set; }
        public double? best_trial_fvc { get; set; }
        public double? best_trial_index { get; set; }
        public double? best_trial_pef { get; set; }
        public double? best_trial_tfe { get; set; }
        public string best_trial_flow_volume_curve { get; set; }
        public string best_trial_volume_time_curve { get; set; }
        public string fev1_grade { get; set; }
        public string fvc_grade { get; set; }
        public string fev1_score { get; set; }
        public string fvc_score { get; set; }
        public string overall_grade { get; set; }
    }
}
