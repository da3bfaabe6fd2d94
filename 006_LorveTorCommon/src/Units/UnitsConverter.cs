/*
 * Converts heights between centimetres and inches, and weights between kilograms and pounds, by
 * multiplying by a fixed factor. Centimetres and kilograms are the base units, and any other unit,
 * including the base unit itself, returns the input unchanged.
 */
namespace LorveTor.Common.Units
{
    public static class UnitsConverter
    {
        public static float ConvertHeightFromCm(float cmValue, HeightUnit newUnits)
        {
                switch (newUnits)
                {
                    case HeightUnit.Inches:
                        // The factor is 1/2.54, the inverse of ConvertHeightToCm, so 180 cm gives
                        // about 70.87 inches and 70.87 inches converts back to about 180 cm.
                        return cmValue * 0.393700787f;

                    default:
                        return cmValue;
                }
        }

        public static float ConvertHeightToCm(float value, HeightUnit valueUnits)
        {
            switch (valueUnits)
            {
                case HeightUnit.Inches:
                    return value * 2.54f;

                default:
                    return value;
            }
        }

        public static float ConvertWeightFromKg(float kgValue, WeightUnit newUnits)
        {
            switch (newUnits)
            {
                case WeightUnit.Lbs:
                    // Roughly the inverse of the 0.45359236 factor in ConvertWeightToKg: 70 kg
                    // gives about 154.32 lbs.
                    return kgValue * 2.2046225f;

                default:
                    return kgValue;
            }
        }

        public static float ConvertWeightToKg(float value, WeightUnit valueUnits)
        {
            switch (valueUnits)
            {
                case WeightUnit.Lbs:
                    return value * 0.45359236f;

                default:
                    return value;
            }
        }
    }
}
