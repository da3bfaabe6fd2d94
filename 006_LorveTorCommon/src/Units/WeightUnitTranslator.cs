/*
 * Weight counterpart of the height translator: kilogram values become text in the chosen unit.
 * Names are looked up under fixed resource keys, and the kilogram name is used for any unlisted
 * unit.
 */
using System.Globalization;

namespace LorveTor.Common.Units
{
    public class WeightUnitTranslator
    {
        protected IResourceProvider rp;

        public WeightUnitTranslator(IResourceProvider rp)
        {
            this.rp = rp;
        }

        public string GetName(WeightUnit value)
        {
            switch (value)
            {
                case WeightUnit.Kg: return rp.GetString("WeightKg");
                case WeightUnit.Lbs: return rp.GetString("WeightLbs");
            }

            return rp.GetString("WeightKg");
        }

        public string GetValueAndUnits(float kgValue, WeightUnit units)
        {
            // 70 kg in pounds is 154.32, shown as "154" followed by the pounds name.
            return string.Format("{0} {1}",
                UnitsConverter.ConvertWeightFromKg(kgValue, units).ToString("f0", CultureInfo.InvariantCulture),
                GetName(units));
        }
    }
}
