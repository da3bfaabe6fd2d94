using System.Collections.Generic;
using System.Globalization;
using LorveTor.Business;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
	/// <summary>
	/// Writes patient fields with the same codes GdtPatientReader reads, so an exported file can be
	/// read back.
	/// </summary>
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
			WriteLine(new GdtLine("3103", patient.DateOfBirth.ToString("ddMMyyyy")));
            // An unknown gender writes no 3110 line. On reading, the missing line leaves the
            // patient's default value in place.
            if( patient.Gender != Gender.Unknown)
            {
                WriteLine(new GdtLine("3110", patient.Gender == Gender.Male ? "1" : "2"));
            }
			// The invariant culture keeps the dot as decimal separator, matching the reader.
			WriteLine(new GdtLine("3622", patient.Height.ToString(CultureInfo.InvariantCulture)));
			WriteLine(new GdtLine("3623", patient.Weight.ToString(CultureInfo.InvariantCulture)));

			WriteCommentsCode("Smoker", patient.Smoker.ToString());
			// The origin is converted to the exchange code for the current normal value set.
			// Categories that do not map are written as Unknown.
			WriteCommentsCode("EthnicOrigin", MapEthnicOrigin(patient.NormalValueSet, patient.EthnicOrigin).ToString());
			// The two-decimal format gives, for example, 1.5 as "1.50", which the reader parses
			// with the invariant culture.
			WriteCommentsCode("Factor", patient.Factor.ToString("F2", CultureInfo.InvariantCulture));
		}

        private ImportEthinicOrigin MapEthnicOrigin(NormalValueSetType type, EthnicOrigin ethnicOrigin)
        {
            if (type == NormalValueSetType.Quanjer)
            {
                switch (ethnicOrigin)
                {
                    case EthnicOrigin.Caucasian:
                        return ImportEthinicOrigin.Caucasian;
                    case EthnicOrigin.Asian:
                        // Asian is exported as SouthEastAsian, which the reader maps back to Asian
                        // for Quanjer.
                        return ImportEthinicOrigin.SouthEastAsian;
                    case EthnicOrigin.AfroCaribbean:
                        return ImportEthinicOrigin.AfricanAmerican;
                    case EthnicOrigin.Mixed:
                        return ImportEthinicOrigin.Hispanic;
                    case EthnicOrigin.None:
                    case EthnicOrigin.OtherNotListed:
                        return ImportEthinicOrigin.Other;
                    case EthnicOrigin.PolynesianMelanesian:
                        return ImportEthinicOrigin.Polynesian;
                    default:
                        return ImportEthinicOrigin.Unknown;
                }
            }
            if (type == NormalValueSetType.ECSC)
            {
                switch (ethnicOrigin)
                {
                    case EthnicOrigin.EcscCaucasian:
                        return ImportEthinicOrigin.Caucasian;
                    case EthnicOrigin.EcscNonCaucasian:
                        return ImportEthinicOrigin.Other;
                        
                    case EthnicOrigin.EcscAfricanAmerican:
                        return ImportEthinicOrigin.AfricanAmerican;
                    case EthnicOrigin.EcscNorthEastAsian:
                        return ImportEthinicOrigin.NorthEastAsian;
                    case EthnicOrigin.EcscSouthEastAsian:
                        return ImportEthinicOrigin.SouthEastAsian;
                    default:
                        return ImportEthinicOrigin.Unknown;
                }
            }
            if (type == NormalValueSetType.OBMM)
            {
                return ImportEthinicOrigin.Caucasian;
            }
            
            if (type == NormalValueSetType.GlobalLiN)
            {
                switch (ethnicOrigin)
                {
                    case EthnicOrigin.GlobalLinCaucasian:
                        return ImportEthinicOrigin.Caucasian;
                    case EthnicOrigin.GlobalLinAsian:
                        return ImportEthinicOrigin.SouthEastAsian;
                    case EthnicOrigin.GlobalLinAfroCaribbean:
                        return ImportEthinicOrigin.AfricanAmerican;
                    case EthnicOrigin.GlobalLinMixed:
                        return ImportEthinicOrigin.Hispanic;
                    case EthnicOrigin.GlobalLinNone:
                    case EthnicOrigin.GlobalLinOtherNotListed:
                        return ImportEthinicOrigin.Other;
                    case EthnicOrigin.GlobalLinPolynesianMelanesian:
                        return ImportEthinicOrigin.Polynesian;
                    default:
                        return ImportEthinicOrigin.Unknown;
                }
            }
            return ImportEthinicOrigin.Unknown;
        }

        private void WriteCommentsCode(string fieldName, string value)
		{
			// The value is written as key=value. A value that contains '=' would be skipped on
			// import.
			WriteLine(new GdtLine("6227", string.Format(fieldName+"="+value)));
		}
	}
}
