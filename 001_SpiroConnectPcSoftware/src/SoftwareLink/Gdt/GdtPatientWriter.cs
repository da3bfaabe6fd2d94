/*
 * Writes a patient's details to a shared list of GDT lines, using the codes GdtPatientReader
 * reads. The fields are number, names, birth date, gender, height and weight, followed by three
 * 6227 lines of Key=Value text for smoking status, ethnic origin and factor. Before writing, the
 * ethnic origin is mapped from the category of the patient's normal value set to a common imported
 * category.
 */
using System.Collections.Generic;
using System.Globalization;
using LorveTor.Business;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
	public class GdtPatientWriter : GdtLineCollectionWriter, IPatientWriter
	{
		public GdtPatientWriter(ICollection<GdtLine> gdtLineCollection)
			: base(gdtLineCollection)
		{
		}

		public void Write(IPatient patient)
		{
			//Patient
			WriteLine(new GdtLine("3000", patient.PatientNumber));
			WriteLine(new GdtLine("3101", patient.LastName));
			WriteLine(new GdtLine("3102", patient.FirstName));
			// The birth date is written as ddMMyyyy, the same pattern the reader parses.
			WriteLine(new GdtLine("3103", patient.DateOfBirth.ToString("ddMMyyyy")));
            // Unspecified gender writes no 3110 line at all; any gender other than Male writes 2.
            if( patient.Gender != Gender.Unspecified)
            {
                WriteLine(new GdtLine("3110", patient.Gender == Gender.Male ? "1" : "2"));
            }
			// Height and weight are written with the invariant culture so they use a dot, as the
			// reader's invariant parse expects.
			WriteLine(new GdtLine("3622", patient.Height.ToString(CultureInfo.InvariantCulture)));
			WriteLine(new GdtLine("3623", patient.Weight.ToString(CultureInfo.InvariantCulture)));

			WriteCommentsCode("Smoker", patient.Smoker.ToString());
			// patient.NormalValueSet decides which mapping table in MapEthnicOrigin applies.
			WriteCommentsCode("EthnicOrigin", MapEthnicOrigin(patient.NormalValueSet, patient.EthnicOrigin).ToString());
			// Factor is written with two decimals, so 1.5 becomes 1.50.
			WriteCommentsCode("Factor", patient.Factor.ToString("F2", CultureInfo.InvariantCulture));
		}

        /// <summary>
        /// Reverses MapImportedOrigin for each normal value set, but not one to one. Under Eccs,
        /// Asian goes out as SouthEastAsian, and NonCaucasian and Other both go out as Other. A
        /// category belonging to a different set falls to the default and gives Unknown.
        /// </summary>
        private ImportEthinicOrigin MapEthnicOrigin(NormalValueSetType type, EthnicOrigin ethnicOrigin)
        {
            if (type == NormalValueSetType.Eccs)
            {
                switch (ethnicOrigin)
                {
                    case EthnicOrigin.Caucasian:
                        return ImportEthinicOrigin.Caucasian;
                    case EthnicOrigin.Asian:
                        return ImportEthinicOrigin.SouthEastAsian;
                    case EthnicOrigin.AfroCaribbean:
                        return ImportEthinicOrigin.AfricanAmerican;
                    case EthnicOrigin.Hispanic:
                        return ImportEthinicOrigin.Hispanic;
                    case EthnicOrigin.NonCaucasian:
                    case EthnicOrigin.Other:
                        return ImportEthinicOrigin.Other;
                    case EthnicOrigin.Polynesian:
                        return ImportEthinicOrigin.Polynesian;
                    default:
                        return ImportEthinicOrigin.Unknown;
                }
            }
            if (type == NormalValueSetType.Gli)
            {
                switch (ethnicOrigin)
                {
                    case EthnicOrigin.GLI_Caucasian:
                        return ImportEthinicOrigin.Caucasian;
                    case EthnicOrigin.GLI_Other_Mixed:
                        return ImportEthinicOrigin.Other;
                        
                    case EthnicOrigin.GLI_African_American:
                        return ImportEthinicOrigin.AfricanAmerican;
                    case EthnicOrigin.GLI_North_East_Asian:
                        return ImportEthinicOrigin.NorthEastAsian;
                    case EthnicOrigin.GLI_South_East_Asian:
                        return ImportEthinicOrigin.SouthEastAsian;
                    default:
                        return ImportEthinicOrigin.Unknown;
                }
            }
            if (type == NormalValueSetType.Austrian)
            {
                // Austrian always writes Caucasian and GliGlobal always writes Other, whatever the
                // patient's origin.
                return ImportEthinicOrigin.Caucasian;
            }
            if (type == NormalValueSetType.GliGlobal)
            {
                return ImportEthinicOrigin.Other;
            }
            
            if (type == NormalValueSetType.EccsZapletal)
            {
                switch (ethnicOrigin)
                {
                    case EthnicOrigin.Zapletal_Caucasian:
                        return ImportEthinicOrigin.Caucasian;
                    case EthnicOrigin.Zapletal_Asian:
                        return ImportEthinicOrigin.SouthEastAsian;
                    case EthnicOrigin.Zapletal_AfroCaribbean:
                        return ImportEthinicOrigin.AfricanAmerican;
                    case EthnicOrigin.Zapletal_Hispanic:
                        return ImportEthinicOrigin.Hispanic;
                    case EthnicOrigin.Zapletal_NonCaucasian:
                    case EthnicOrigin.Zapletal_Other:
                        return ImportEthinicOrigin.Other;
                    case EthnicOrigin.Zapletal_Polynesian:
                        return ImportEthinicOrigin.Polynesian;
                    default:
                        return ImportEthinicOrigin.Unknown;
                }
            }
            // Value sets not listed above give Unknown.
            return ImportEthinicOrigin.Unknown;
        }

        private void WriteCommentsCode(string fieldName, string value)
		{
			// GdtPatientReader splits this Name=Value text on '='. A value that contains '=' gives
			// more than two parts and is ignored on reading.
			WriteLine(new GdtLine("6227", string.Format(fieldName+"="+value)));
		}
	}
}
