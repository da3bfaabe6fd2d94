/*
 * Receives the reply to a posted report; Newtonsoft.Json fills these fields from matching keys,
 * with version as a nested object.
 */
using System;

namespace CaldeMex.PFT.Output
{
    public class PftReportResult
    {
        public string report { get; set; }
        public string pid { get; set; }
        public string pdf { get; set; }
        public Version version { get; set; }
        public string udi { get; set; }
    }
}
