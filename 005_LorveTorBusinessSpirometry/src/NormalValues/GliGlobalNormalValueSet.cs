using System;

namespace LorveTor.Business.Spirometry.NormalValues
{
	public partial class GliGlobalNormalValueSet : NormalValueSetBase
	{
		public override string GetName()
		{
			return "GLI GLOBAL";
		}

		/// <summary>
		/// Determines if the patient is within the range covered by this set
		/// </summary>
		public override bool IsInRange(IPatient pat) 
		{
			// Every check runs; any failure clears the flag, and the bounds themselves are
			// accepted.
			bool isInRange = true;

			if (pat.Gender == Gender.Unspecified)	//No reference values
				isInRange = false;

			// Rounding to two decimals decides the edges: an age of 95.004 rounds to 95.00 and is
			// accepted, while 2.996 rounds to 3.00 and passes the lower bound.
			double a = Math.Round((double)pat.Age,2);
			if (a > 95)
				isInRange = false;

			if (a < 3) 		//No values for age below 3
				isInRange = false;

			if (pat.Height > 250.0f)	//Arbitrary max height 250cm
				isInRange = false;

			if (pat.Height < 50.0f)		//Arbitrary min height 50cm
				isInRange = false;
			
			return isInRange;
		}

		/// <summary>
		/// Reads the GLI Global tables (GLI_Test, GLI_Coefficient, GLI_Lookup) from the files
		/// beside the program, see <see cref="GliTableFile"/>.
		/// </summary>
		private System.Data.DataSet fillData()
		{
			return GliTableFile.ReadGliGlobal();
		}
	}
}
