/*
 * Shared limits for patient data: text lengths, height in cm, weight in kg, age in years and
 * Factor.
 */
namespace LorveTor.Business
{
    public class PatientConstants
    {
        // constraints for validation
        public const int PatientNumberMinLength = 1;
        public const int PatientNumberMaxLength = 25;
        public const int FirstNameMaxLength = 50;
        public const int LastNameMaxLength = 50;
        public const int HeightCmMin = 20;
        public const int HeightCmMax = 300;
        public const int WeightKgMin = 0;
        public const int WeightKgMax = 900;
        public const int AgeMin = 1;
        public const int AgeMax = 120;
        /// <summary>
        /// GetDefaultFactorForOrigin returns 0.87, 0.9 or 1, all within these limits.
        /// </summary>
        public const float FactorMin = 0.5f;
        public const float FactorMax = 1.5f;
    }
}
