/*
 * Holds each trial's acceptability verdicts as strings, with their reasons, warnings and returned
 * parameters. This Parameter shares its name with CaldeMex.QC.Inputs.Parameter, so code importing
 * both namespaces must qualify it.
 */
using System.Collections.Generic;

namespace CaldeMex.QC.Output
{
    public class Parameter
    {
        public string name { get; set; }
        public double? value { get; set; }
    }

    public class TrialResult
    {
        public double? index { get; set; }
        public string fev1_acceptability { get; set; }
        public string fvc_acceptability { get; set; }
        public string fev1_acceptability_reason { get; set; }
        public string fvc_acceptability_reason { get; set; }
        public string acceptability_warnings { get; set; }
        public List<Parameter> parameters { get; set; }
    }
}
