/*
 * Defines the result types of the normal-value sets and a name translator. NormalValue carries one
 * prediction, either as linear limits with a form string or with GLI L, M and S. NormalValueList
 * collects them with set identity and lookup by parameter, and NormalValueSetTranslator turns a
 * set type into a localized name from the resource provider.
 */
using System.Collections.Generic;
using System.Data;
using LorveTor.Common;

namespace LorveTor.Business.Spirometry.NormalValues
{
    /// <summary>
    /// NormalValue
    /// </summary>
    public class NormalValue
    {
        /// <summary>
        /// Used for equation-based sets; L, M and S are zeroed and the caller's form string is
        /// kept.
        /// </summary>
        public NormalValue(SpirometryParameter parameter, double value, double lowerLimit, double upperLimit, double sDev, string calcForm)
        {
            Parameter = parameter;
            Value = value;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
            SD = sDev;
            L = 0;
            M = 0;
            S = 0;
            FORM = calcForm;
        }
        /// <summary>
        /// Used for GLI results; FORM is always "GLI" regardless of the caller.
        /// </summary>
        public NormalValue(SpirometryParameter parameter, double value, double lowerLimit, double upperLimit, double sDev, double gli_l, double gli_m, double gli_s)
        {
            Parameter = parameter;
            Value = value;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
            SD = sDev;
            L = gli_l;
            M = gli_m;
            S = gli_s;
            FORM = "GLI";
        }
        public SpirometryParameter Parameter { get; set; }
        public double Value { get; set; }
        public double LowerLimit { get; set; }
        public double UpperLimit { get; set; }
        public double SD { get; set; }
        public double L { get; set; }
        public double M { get; set; }
        public double S { get; set; }
        public string FORM { get; set; }
    }
    /// <summary>
    /// NormalValueCollection
    /// </summary>
    public class NormalValueList : List<NormalValue>
    {
        private NormalValueSetType setId;
        public NormalValueSetType SetId { get { return setId; } set { setId = value; } }
        public string SetName { get; set; }

        /// <summary>
        /// Scans in insertion order and returns the first entry for the parameter, so a duplicate
        /// added later is never found; returns null when absent.
        /// </summary>
        public NormalValue GetNormalValue(SpirometryParameter param)
        {
            int index;
            for (index = 0; index < Count; ++index)
            {
                if (base[index].Parameter == param) return base[index];
            }
            return null;
        }
    }
    #region NormalValueSetTranslator
    /// <summary>
    /// NormalValueSetTranslator
    /// </summary>
    public class NormalValueSetTranslator
    {
        /// <summary>
        /// Resource source for every localized name returned by GetName.
        /// </summary>
        protected IResourceProvider rp;

        public NormalValueSetTranslator(IResourceProvider rp)
        {
            this.rp = rp;
        }

        /// <summary>
        /// Shares the factory's fallback: any unlisted type returns the ECCS resource string.
        /// </summary>
        public string GetName(NormalValueSetType value)
        {
            switch (value)
            {
                default:
                case NormalValueSetType.Eccs:
                    return rp.GetString("NormalValueSetEccs");
                case NormalValueSetType.Nhanes:
                    return rp.GetString("NormalValueSetNhanes");
                case NormalValueSetType.Gli:
                    return rp.GetString("NormalValueSetGLI");
                case NormalValueSetType.Austrian:
                    return rp.GetString("NormalValueSetAustrian");
                case NormalValueSetType.EccsZapletal:
                    return rp.GetString("NormalValueSetEccsZapletal");
                case NormalValueSetType.GliGlobal:
                    return rp.GetString("NormalValueSetGLIGlobal");
            }
        }
    }
    #endregion
}
