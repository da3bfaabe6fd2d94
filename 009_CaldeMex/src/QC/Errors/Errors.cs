/*
 * Holds a 422 validation reply. Each Detail gives a message and the path to the failing input, and
 * Error422.ToString flattens them into one string.
 */
using System;

namespace CaldeMex.QC.Errors
{
    public class Detail
    {
        public string[] loc { get; set; }
        public string msg { get; set; }
        public string type { get; set; }
    }

    public class Error422
    {
        public Detail[] detail { get; set; }
        public override string ToString()
        {
            var result = string.Empty;
            // For example, msg "field required" with loc body, trials, 0 gives "field required at
            // body -> trials -> 0". Successive details are joined with no separator.
            foreach(Detail det in detail)
            {
                result = result + det.msg + " at " + String.Join(" -> ",det.loc);
            }
            return result;
        }
    }
}
