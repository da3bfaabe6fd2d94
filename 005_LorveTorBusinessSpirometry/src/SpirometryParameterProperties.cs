namespace LorveTor.Business.Spirometry
{
    /// <summary>
    /// Breathing direction a parameter belongs to; Undefined covers ratios, times and relaxed
    /// values without one.
    /// </summary>
    public enum ParameterDirection
    {
        Undefined,
        Inspiratory,
        Expiratory
    };

#if PARAMETER_UNITS_SECOND_COPY // second copy, kept out of the build: ParameterUnits.cs is the fuller one (FreqPerSec)
    public enum ParameterUnits
    {
        Volume,
        Flow,
        FlowLpm,
        Percentage,
        Time,
        AgeInYears,
        FreqPerMin
    };
#endif

    public enum ParameterType
    {
        Both,
        Forced,
        Relaxed
    };
    
    /// <summary>
    /// Catalogue entry for one parameter: units, test type, display order, direction and whether it
    /// is a debug-only value.
    /// </summary>
    public struct ParameterInfo
    {
        public bool IsDebugParameter;
        public int DisplayIndex;
        public ParameterUnits IndiceType;
        public SpirometryParameter Param;
        public ParameterType TestType;
        public ParameterDirection Direction;

        /// <summary>
        /// isDebugParameter defaults to false, so only entries passing true are treated as debug
        /// values.
        /// </summary>
        public ParameterInfo(SpirometryParameter param, ParameterUnits measureType, ParameterType testType,  int displayIndex, ParameterDirection direction, bool isDebugParameter = false)
        {
            Param = param;
            IndiceType = measureType;
            TestType = testType;
            DisplayIndex = displayIndex;
            IsDebugParameter = isDebugParameter;
            Direction = direction;
        }
    }

    /// <summary>
    /// Static catalogue of parameter metadata, looked up by parameter.
    /// </summary>
    public class ParameterProperties
    {
        /// <summary>
        /// Entries are not in DisplayIndex order and DisplayIndex values are not contiguous, for
        /// example Evc 0, Ivc 1, Vc 2, then jumps such as 41 for Mvv and 107 to 113 for the debug
        /// entries. Array order also need not follow enum order, so use GetInfo to look up by
        /// parameter. Entries passing true last are debug values.
        /// </summary>
        public static readonly ParameterInfo[] IndiceInfo = new[]{   new ParameterInfo(SpirometryParameter.Vc, ParameterUnits.Volume, ParameterType.Relaxed, 2, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Evc, ParameterUnits.Volume, ParameterType.Relaxed, 0, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.Ivc, ParameterUnits.Volume, ParameterType.Relaxed, 1, ParameterDirection.Inspiratory),
                                                    new ParameterInfo(SpirometryParameter.Fev075, ParameterUnits.Volume, ParameterType.Forced, 8, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.Fev1, ParameterUnits.Volume, ParameterType.Forced, 4, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.Fev3, ParameterUnits.Volume, ParameterType.Forced, 9, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.Fev6, ParameterUnits.Volume, ParameterType.Forced, 10, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.Fvc, ParameterUnits.Volume, ParameterType.Forced, 3, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.Pef, ParameterUnits.Flow, ParameterType.Forced, 7, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.Fev075Fvc, ParameterUnits.Percentage, ParameterType.Forced, 33, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Fev075Fev6, ParameterUnits.Percentage, ParameterType.Forced, 35, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Fev1Fvc, ParameterUnits.Percentage, ParameterType.Forced, 6, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Fev1Fev6, ParameterUnits.Percentage, ParameterType.Forced, 36, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Fev3Fvc, ParameterUnits.Percentage, ParameterType.Forced, 34, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Fef25, ParameterUnits.Flow, ParameterType.Forced, 14, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.Fef50, ParameterUnits.Flow, ParameterType.Forced, 15, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.Fef75, ParameterUnits.Flow, ParameterType.Forced, 16, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.Fef2575, ParameterUnits.Flow, ParameterType.Forced, 17, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.Fef2575Fvc, ParameterUnits.Percentage, ParameterType.Forced, 38, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Fef50Fvc, ParameterUnits.Percentage, ParameterType.Forced, 37, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Mvv, ParameterUnits.FlowLpm, ParameterType.Forced, 41, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Fiv1, ParameterUnits.Volume, ParameterType.Forced, 18, ParameterDirection.Inspiratory),
                                                    new ParameterInfo(SpirometryParameter.Fir, ParameterUnits.Percentage, ParameterType.Forced, 39, ParameterDirection.Inspiratory),
                                                    new ParameterInfo(SpirometryParameter.Fivc, ParameterUnits.Volume, ParameterType.Forced, 19, ParameterDirection.Inspiratory),
                                                    new ParameterInfo(SpirometryParameter.Pif, ParameterUnits.Flow, ParameterType.Forced, 20, ParameterDirection.Inspiratory),
                                                    new ParameterInfo(SpirometryParameter.Fif25, ParameterUnits.Flow, ParameterType.Forced, 21, ParameterDirection.Inspiratory),
                                                    new ParameterInfo(SpirometryParameter.Fif50, ParameterUnits.Flow, ParameterType.Forced, 22, ParameterDirection.Inspiratory),
                                                    new ParameterInfo(SpirometryParameter.Fif75, ParameterUnits.Flow, ParameterType.Forced, 23, ParameterDirection.Inspiratory),
                                                    new ParameterInfo(SpirometryParameter.R50, ParameterUnits.Percentage, ParameterType.Forced, 40, ParameterDirection.Inspiratory),
                                                    new ParameterInfo(SpirometryParameter.Fet, ParameterUnits.Time, ParameterType.Forced, 25, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Met2575, ParameterUnits.Time, ParameterType.Forced, 24, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Tv, ParameterUnits.Volume, ParameterType.Relaxed, 51, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Erv, ParameterUnits.Volume, ParameterType.Relaxed, 52, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Irv, ParameterUnits.Volume, ParameterType.Relaxed, 53, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Ic, ParameterUnits.Volume, ParameterType.Relaxed, 54, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Fr, ParameterUnits.FreqPerMin, ParameterType.Relaxed, 58, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Ti, ParameterUnits.Time, ParameterType.Relaxed, 59, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Te, ParameterUnits.Time, ParameterType.Relaxed, 60, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Ev, ParameterUnits.Volume, ParameterType.Forced, 26, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.EvPerc, ParameterUnits.Percentage, ParameterType.Forced, 27, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.Tv_Ti, ParameterUnits.Percentage, ParameterType.Relaxed, 65, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Ti_TTot, ParameterUnits.Percentage, ParameterType.Relaxed, 66, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.PeakTime, ParameterUnits.Time, ParameterType.Forced, 28, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.FivcMinusFvc, ParameterUnits.Volume, ParameterType.Forced, 30, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.FvcMinusVc, ParameterUnits.Volume, ParameterType.Forced, 31, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.Last500v, ParameterUnits.Volume, ParameterType.Forced, 32, ParameterDirection.Undefined, true),
                                                    new ParameterInfo(SpirometryParameter.Fev075Vc, ParameterUnits.Percentage, ParameterType.Forced, 69, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Fev1Vc, ParameterUnits.Percentage, ParameterType.Forced, 5, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Fev3Vc, ParameterUnits.Percentage, ParameterType.Forced, 71, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Fef50Vc, ParameterUnits.Percentage, ParameterType.Forced, 72, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Fev6Vc, ParameterUnits.Percentage, ParameterType.Forced, 73, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.Fef2575Vc, ParameterUnits.Percentage, ParameterType.Forced, 74, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.PossibleCough, ParameterUnits.Volume, ParameterType.Forced, 107, ParameterDirection.Undefined, true),
                                                    new ParameterInfo(SpirometryParameter.LungAge, ParameterUnits.AgeInYears, ParameterType.Forced, 108, ParameterDirection.Undefined),
                                                    new ParameterInfo(SpirometryParameter.TimeToPef, ParameterUnits.Time, ParameterType.Forced, 29, ParameterDirection.Expiratory),
                                                    new ParameterInfo(SpirometryParameter.PreviousMIF, ParameterUnits.Flow, ParameterType.Forced, 109, ParameterDirection.Expiratory, true),
                                                    new ParameterInfo(SpirometryParameter.TidalUnstable, ParameterUnits.Volume, ParameterType.Relaxed, 110, ParameterDirection.Undefined, true),
                                                    new ParameterInfo(SpirometryParameter.PlateauDetected, ParameterUnits.Volume, ParameterType.Forced, 111, ParameterDirection.Undefined, true),
                                                    new ParameterInfo(SpirometryParameter.LoopStartTime, ParameterUnits.Time, ParameterType.Forced, 112, ParameterDirection.Expiratory, true),
                                                    new ParameterInfo(SpirometryParameter.HesitationTime, ParameterUnits.Time, ParameterType.Forced, 113, ParameterDirection.Expiratory, true)};

        /// <summary>
        /// Returns the units of the parameter, or those of the first entry when the parameter is
        /// not in the catalogue.
        /// </summary>
        public static ParameterUnits GetType(SpirometryParameter theIndice)
        {
            return GetInfo(theIndice).IndiceType;
        }

        /// <summary>
        /// True only for entries marked Forced; Relaxed and Both give false, and an unlisted
        /// parameter gets the first entry's answer (Vc, Relaxed, so false).
        /// </summary>
        public static bool IsForcedOnly(SpirometryParameter theIndice)
        {
            return  GetInfo(theIndice).TestType == ParameterType.Forced;
        }

        /// <summary>
        /// Linear search over the catalogue. A parameter with no entry does not throw and silently
        /// returns the first entry (Vc), so callers cannot tell a miss from a Vc match.
        /// </summary>
        public static ParameterInfo GetInfo(SpirometryParameter theIndice)
        {
            foreach (ParameterInfo info in IndiceInfo)
            {
                if (info.Param == theIndice)
                    return info;
            }

            // Fallback for parameters missing from the catalogue.
            return IndiceInfo[0];             
        }

        /// <summary>
        /// Display index of the parameter's catalogue entry (found as in GetInfo).
        /// </summary>
        public static int GetDisplayIndex(SpirometryParameter theIndice)
        {
            return GetInfo(theIndice).DisplayIndex;
        }
    }
}
