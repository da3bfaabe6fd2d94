/*
 * Holds the two version strings nested in a report reply.
 */
using System;

namespace CaldeMex.PFT.Output
{
    public class Version
    {
        public string caldemex_pft_version { get; set; }
        public string caldemex_pft_api_version { get; set; }
    }
}
