/*
 * Turns a height held in centimetres into display text. Unit names come from the resource provider
 * under fixed keys, and any unlisted unit falls back to the centimetre name.
 */
using System.Globalization;

namespace LorveTor.Common.Units
{
    public class HeightUnitTranslator
    {
        protected IResourceProvider rp; 

        public HeightUnitTranslator(IResourceProvider rp)
        {
            this.rp = rp;
        }

        public string GetName(HeightUnit value)
        {
            switch (value)
            {
                case HeightUnit.Cm: return rp.GetString("HeightCm");
                case HeightUnit.Inches: return rp.GetString("HeightInches");
            }

            return rp.GetString("HeightCm");
        }

        public string GetValueAndUnits(float cmValue, HeightUnit units)
        {
            // The value is rounded to whole units using the invariant culture: 180 cm in inches is
            // 70.87, shown as "71" followed by the inches name.
            return string.Format("{0} {1}", 
                UnitsConverter.ConvertHeightFromCm(cmValue, units).ToString("f0", CultureInfo.InvariantCulture), 
                GetName(units));
        }
    }
}
