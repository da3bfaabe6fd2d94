/*
 * Defines acceptability bit flags in bits 0 to 2; Unknown is zero.
 */
using System;

namespace LorveTor.Business.Spirometry.TestAcceptibility
{
    [Flags]
    public enum AtsErs2019AcceptabilityFlags : int
    {
        Unknown = 0,
        Acceptable = 1 << 0,
        Usable = 1 << 1,
        NotUsable = 1 << 2
    }
}
