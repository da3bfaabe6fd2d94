/*
 * Defines thirteen single-bit quality flags, bits 0 to 12, which combine with bitwise OR into one
 * mask.
 */
using System;

namespace LorveTor.Business.Spirometry.Quality.Ats
{
    /// <summary>
    /// Enumerated flag type for ATS55 quality types.
    /// </summary>
    [Flags]
    public enum AtsQualityFlags : int
    {
        /// <summary>
        /// Zero means no bit is set, and HasFlag(Unknown) is always true, so compare against it
        /// directly.
        /// </summary>
        Unknown = 0,
        GoodBlow = 1 << 0,
        SlowStart = 1 << 1,
        LowVolume = 1 << 2,
        ShortBlow = 1 << 3,
        PossibleCough = 1 << 4,
        AbruptEnd = 1 << 5,
        PoorEffort = 1 << 6,
        Hesitation = 1 << 7,
        IncompleteInsp = 1 << 8,
        LowFinalInsp = 1 << 9,
        SlowFilling = 1 << 10,
        ForceGoodQuality = 1 << 11,
        Excluded = 1 << 12
    }
}
