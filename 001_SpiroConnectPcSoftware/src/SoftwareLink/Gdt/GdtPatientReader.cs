/*
 * Builds a patient from a GDT file read line by line. The normal value set is loaded from the
 * stored settings first, because the patient is created with it and ethnic origins are mapped
 * against it. Each line is parsed into a GdtLine, and known codes fill patient fields; 6227 lines
 * carry Key=Value pairs that go to ReadCommentsCode. Unknown codes are skipped, but any parse
 * failure stops the read with an exception naming the line.
 */
using System;
using System.Globalization;
using System.IO;
using LorveTor.Business;
using LorveTor.Common.Xml;
using SpiroConnect.Common.Settings;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
	public class GdtPatientReader : StreamReader
	{
	    /// <summary>
	    /// ReadPatient sets this before reading any line, and MapImportedOrigin uses it whenever an
	    /// EthnicOrigin pair arrives.
	    /// </summary>
	    public NormalValueSetType _currentValueSet;
	    public NormalValueSetType _patientValueSet;

		public GdtPatientReader(Stream stream) : base(stream)
		{

		}

		public IPatient ReadPatient()
		{
		    var allSettings = new SpiroConnectSettings();
		    allSettings = new SpiroConnectSettingsXmlFileStorage(SpiroConnectSettings.GetFilePath()).Load();
		    _currentValueSet = allSettings.SpirometrySettings.NormalValueSet;
			var patient = new Patient(_currentValueSet);
			uint i = 0;
			string originalLine="";
            // Only a recognised code sets this flag. An empty file, or one holding only unknown
            // codes, therefore ends in an exception instead of returning a blank patient.
            bool setFields = false;
			while (!EndOfStream)
			{
				try
				{
					originalLine = ReadLine();
				    if (originalLine == null)
				    {
				        i++;
				        continue;
				    }
				    // This throws for lines shorter than 7 characters and for lines whose length
				    // field does not match their text.
				    var gLine = new GdtLine(originalLine);
				    switch (gLine.Code)
				    {
				        case "3000":
				            patient.PatientNumber = gLine.Value;
				            setFields = true;
				            break;
				        case "3101":
				            patient.LastName = gLine.Value;
				            setFields = true;
				            break;
				        case "3102":
				            patient.FirstName = gLine.Value;
				            setFields = true;
				            break;
				        case "3103":
				            // The birth date must be exactly eight digits in day, month, year
				            // order; anything else throws.
				            patient.DateOfBirth = DateTime.ParseExact(gLine.Value, "ddMMyyyy", CultureInfo.InvariantCulture);
				            setFields = true;
				            break;
				        case "3110":
				            // 1 means male and 2 means female. Any other value, empty included,
				            // gives Unspecified rather than an error.
				            switch (gLine.Value)
				            {
				                case "1":
				                    patient.Gender = Gender.Male;
				                    break;
				                case "2":
				                    patient.Gender = Gender.Female;
				                    break;
				                default:
				                    patient.Gender = Gender.Unspecified;
				                    break;
				            }
				            setFields = true;
				            break;
				        case "3622":
				            // Height and weight are parsed with the invariant culture, so the
				            // decimal separator must be a dot, as in 175.5.
				            patient.Height = float.Parse(gLine.Value, CultureInfo.InvariantCulture);
				            setFields = true;
				            break;
				        case "3623":
				            patient.Weight = float.Parse(gLine.Value, CultureInfo.InvariantCulture);
				            setFields = true;
				            break;
				        case "6227":
				            setFields = true;
							ReadCommentsCode(patient, gLine.Value);
							break;
				    }
				    i++;
				}
				catch (Exception ex)
				{
					// The original exception is kept as the inner exception; the message adds the
					// line number and the raw text.
					throw new Exception(string.Format("An error occurred processing line {0}.{1}{1}Data = {2}", i + 1, Environment.NewLine, originalLine), ex);
				}
			}

		    if (!setFields)
		    {
                throw new Exception("No valid data was found");
		    }
		    return patient;
		}

		private void ReadCommentsCode(Patient patient, string compiledValue)
		{
			//split on equals sign
			string[] keyValues = compiledValue.Split('=');
			// Exactly one '=' is required. "Factor=1=2" splits into three parts and, like a pair
			// with no '=', is ignored.
			if (keyValues.Length != 2)
			{
				//Unable to understand this line - ignore it
				return;
			}

			switch (keyValues[0])
			{
				case "Smoker":
					// The parse ignores case but throws on an unknown name, which the catch in
					// ReadPatient turns into a line error.
					patient.Smoker = (Smoker)Enum.Parse(typeof(Smoker), keyValues[1], true);
					break;
				case "EthnicOrigin":
				    {
				        var importedVal = ImportEthinicOrigin.Unknown;

				        // Enum.IsDefined matches names case-sensitively, so an unknown or
				        // differently cased name stays Unknown instead of throwing.
				        if (Enum.IsDefined(typeof(ImportEthinicOrigin), keyValues[1]))
				        {
				            importedVal = (ImportEthinicOrigin)Enum.Parse(typeof (ImportEthinicOrigin), keyValues[1], true);
				        }

				        patient.EthnicOrigin = MapImportedOrigin(_currentValueSet, importedVal);
				        break;
				    }
				case "Factor":
					// Factor is parsed with the invariant culture, which matches the F2 text
					// GdtPatientWriter writes, such as 1.00.
					patient.Factor = float.Parse(keyValues[1], CultureInfo.InvariantCulture);
					break;
				default:
					break;
			}
		}

        /// <summary>
        /// Maps an imported origin onto the categories of the given normal value set. Origins with
        /// no category in that set, and value sets not listed below, give Unknown. Several imports
        /// can share one result: both Asian origins become Asian under Eccs, and Hispanic,
        /// Polynesian and Other all become GLI_Other_Mixed under Gli, which GdtPatientWriter writes
        /// back as Other.
        /// </summary>
        public EthnicOrigin MapImportedOrigin(NormalValueSetType type, ImportEthinicOrigin importEthinicOrigin)
        {
            if (type == NormalValueSetType.Eccs)
            {
                switch (importEthinicOrigin)
                {
                    case ImportEthinicOrigin.Caucasian:
                        return EthnicOrigin.Caucasian;
                    case ImportEthinicOrigin.Hispanic:
                        return EthnicOrigin.Hispanic;
                    case ImportEthinicOrigin.NorthEastAsian:
                        return EthnicOrigin.Asian;
                    case ImportEthinicOrigin.SouthEastAsian:
                        return EthnicOrigin.Asian;
                    case ImportEthinicOrigin.Polynesian:
                        return EthnicOrigin.Polynesian;
                    case ImportEthinicOrigin.AfricanAmerican:
                        return EthnicOrigin.AfroCaribbean;
                    case ImportEthinicOrigin.Other:
                        return EthnicOrigin.Other;
                    default:
                        return EthnicOrigin.Unknown;
                }
            }
            if (type == NormalValueSetType.Gli)
            {
                switch (importEthinicOrigin)
                {
                    case ImportEthinicOrigin.Caucasian:
                        return EthnicOrigin.GLI_Caucasian;
                    case ImportEthinicOrigin.Hispanic:
                        return EthnicOrigin.GLI_Other_Mixed;
                    case ImportEthinicOrigin.NorthEastAsian:
                        return EthnicOrigin.GLI_North_East_Asian;
                    case ImportEthinicOrigin.SouthEastAsian:
                        return EthnicOrigin.GLI_South_East_Asian;
                    case ImportEthinicOrigin.Polynesian:
                        return EthnicOrigin.GLI_Other_Mixed;
                    case ImportEthinicOrigin.AfricanAmerican:
                        return EthnicOrigin.GLI_African_American;
                    case ImportEthinicOrigin.Other:
                        return EthnicOrigin.GLI_Other_Mixed;
                    default:
                        return EthnicOrigin.Unknown;
                }
            }
            if (type == NormalValueSetType.GliGlobal)
            {
                switch (importEthinicOrigin)
                {
                    case ImportEthinicOrigin.Caucasian:
                    case ImportEthinicOrigin.Hispanic:
                    case ImportEthinicOrigin.NorthEastAsian:
                    case ImportEthinicOrigin.SouthEastAsian:
                    case ImportEthinicOrigin.Polynesian:
                    case ImportEthinicOrigin.AfricanAmerican:
                    case ImportEthinicOrigin.Other:
                        // GLI Global has a single category, so every known origin maps to it.
                        return EthnicOrigin.GLIGlobal_Unknown;
                    default:
                        return EthnicOrigin.Unknown;
                }
            }
            if (type == NormalValueSetType.Austrian)
            {
                // Austrian values have only a Caucasian category.
                if (importEthinicOrigin != ImportEthinicOrigin.Caucasian)
                    return EthnicOrigin.Unknown;
                return EthnicOrigin.Austrian_Caucasian;
            }
            if (type == NormalValueSetType.EccsZapletal)
            {
                switch (importEthinicOrigin)
                {
                    case ImportEthinicOrigin.Caucasian:
                        return EthnicOrigin.Zapletal_Caucasian;
                    case ImportEthinicOrigin.Hispanic:
                        return EthnicOrigin.Zapletal_Hispanic;
                    case ImportEthinicOrigin.NorthEastAsian:
                    case ImportEthinicOrigin.SouthEastAsian:
                        return EthnicOrigin.Zapletal_Asian;
                    case ImportEthinicOrigin.Polynesian:
                        return EthnicOrigin.Zapletal_Polynesian;
                    case ImportEthinicOrigin.AfricanAmerican:
                        return EthnicOrigin.Zapletal_AfroCaribbean;
                    case ImportEthinicOrigin.Other:
                        return EthnicOrigin.Zapletal_Other;
                    default:
                        return EthnicOrigin.Unknown;
                }
            }
            return EthnicOrigin.Unknown;
        }
	}
}
