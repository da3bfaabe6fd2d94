/*
 * Defines the JSON body of a quality-control request: a Session holds Trials, and each Trial has
 * time, flow and volume samples and named Parameters. The constructors create empty lists, so
 * callers can Add without null checks and empty lists serialize as [].
 */
using System.Collections.Generic;

namespace CaldeMex.QC.Inputs
{
    public class Session
    {
        public Session()
        {
            this.trials = new List<Trial>();
        }
        public string session_id { get; set; }
        public string analysis_mode { get; set; }
        public string study_id { get; set; }
        public List<Trial> trials { get; set; }
    }

    public class Parameter
    {
        public string name { get; set; }
        /// <summary>
        /// This input Parameter has a non-nullable value; the reply's Parameter in
        /// CaldeMex.QC.Output is a separate class whose value can be null.
        /// </summary>
        public double value { get; set; }
    }

    public class Trial
    {
        public Trial()
        {
            this.parameters = new List<Parameter>();
            this.time = new List<double>();
            this.flow = new List<double>();
            this.volume = new List<double>();
        }

        public int trial_id { get; set; }
        public List<double> time { get; set; }
        public List<double> flow { get; set; }
        public List<double> volume { get; set; }
        public List<Parameter> parameters { get; set; }
    }
}
