using System;

namespace LorveTor.Business.Spirometry.NormalValues
{
    /// <summary>
    /// GLI normal value set for spirometry interpretation.
    /// </summary>
    public partial class GliNormalValueSet : NormalValueSetBase
    {
        public override string GetName()
        {
            return "GLI";
        }

        /// <summary>
        /// All checks run without early return; any failing one makes the patient out of range.
        /// </summary>
        public override bool IsInRange(IPatient pat)
        {
            bool inRange = true;
            if (pat.Gender == Gender.Unspecified)
            {
                inRange = false;
            }
            // Age is rounded to two decimals before the bounds checks, so an age of 95.004 becomes
            // 95.0 and still counts as in range; both limits are inclusive.
            double ageInYears = Math.Round((double)pat.Age, 2);
            if (ageInYears > 95)
            {
                inRange = false;
            }
            if (ageInYears < 3)
            {
                inRange = false;
            }
            if (pat.Height > 250)
            {
                inRange = false;
            }
            if (pat.Height < 50)
            {
                inRange = false;
            }
            return inRange;
        }

        /// <summary>
        /// Reads the GLI-2012 tables (GLI_Test, GLI_Coefficient, GLI_Lookup) from the file
        /// beside the program, see <see cref="GliTableFile"/>.
        /// </summary>
        private System.Data.DataSet fillData()
        {
            return GliTableFile.ReadGli2012();
        }
    }
}
