/*
 * Holds the custom reproducibility settings read by CustomCriteriaCalculator, starting from three
 * tests, a fixed tolerance of 150 and 5 percent.
 */
namespace LorveTor.Business.Spirometry.Reproducibility.Custom
{
    public class CustomCriteriaSettings
    {
        public const ushort DefaultNumberOfTests = 3;
        /// <summary>
        /// CustomCriteriaCalculator divides this by 1000, so 150 acts as 0.15.
        /// </summary>
        public const uint DefaultTolerance = 150;
        public const ushort DefaultTolerancePercentage = 5;
        
        public ushort NumberOfTests
        {
            get;
            set;
        }

        public uint Tolerance
        {
            get;
            set;
        }

        public ushort TolerancePercentage
        {
            get;
            set;
        }

        public CustomCriteriaSettings()
        {
            this.NumberOfTests = DefaultNumberOfTests;
            this.Tolerance = DefaultTolerance;
            this.TolerancePercentage = DefaultTolerancePercentage;
        }
    }
}
