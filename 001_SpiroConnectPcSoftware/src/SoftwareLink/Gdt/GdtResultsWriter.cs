using System;
using System.Collections.Generic;
using System.Globalization;
using LorveTor.Business;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
	/// <summary>
	/// Builds a complete outgoing message: header records, then the patient, then the examination.
	/// The message length is filled in last.
	/// </summary>
	public class GdtResultsWriter : GdtLineCollectionWriter
	{
		private readonly string _applicationVersion;
		private readonly string gdtReceiverName;
		private readonly IExaminationWriter _examinationWriter;
		private readonly IPatientWriter _patientWriter;

		public GdtResultsWriter(ICollection<GdtLine> gdtLineCollection, IPatientWriter patientWriter, IExaminationWriter examinationWriter, string applicationVersion,string gdtReceiverName = "ReceiverName")
			: base( gdtLineCollection)
		{
			if (patientWriter == null)
			{
				throw new ArgumentNullException("patientWriter");
			}
			if (examinationWriter == null)
			{
				throw new ArgumentNullException("examinationWriter");
			}
			_patientWriter = patientWriter;
			_examinationWriter = examinationWriter;
			_applicationVersion = applicationVersion;
			this.gdtReceiverName = gdtReceiverName;
        }

		public void Write(IPatient patient, IExamination examination, ushort maxStageToExport)
		{
			WriteLine(new GdtLine("8000", "6310")); // Start of message
			// The length can only be known once every line has been written. It is written with
			// five digits, so the line's own size does not change when it is filled in.
			var lengthField = new GdtLine("8100", ""); // message length - The actual length will be written at the end of the patient
			WriteLine(lengthField);
            WriteLine(new GdtLine("8315", gdtReceiverName));		// receiver name
            WriteLine(new GdtLine("8316", "MCSLSDMA"));	// Software ID
			WriteLine(new GdtLine("9218", "02.10")); //revision version number 
            WriteLine(new GdtLine("0102", "Example Devices Corp"));
			WriteLine(new GdtLine("0132", this._applicationVersion)); //revision version number

			_patientWriter.Write(patient);
			_examinationWriter.Write(examination, patient, maxStageToExport);

			// This must be the last step; any line added after it would leave the length stale.
			lengthField.Value = CalculateLengthOfSequence(_gdtLineCollection).ToString("D5", CultureInfo.InvariantCulture);	// update the length field
		}

		public static int CalculateLengthOfSequence(ICollection<GdtLine> gdtLineCollection)
		{
			int length = 0;
			
			foreach (GdtLine gdtLine in gdtLineCollection)
			{
				// Each record counts with its two line-end characters.
				length += gdtLine.CompleteLine.Length + 2;
			}
			// Adds the length of the number as written (five digits), which stands in for the
			// digits of the length record itself. For example, 1234 characters of lines gives
			// "01234", so the result is 1239.
			int numberLength = length.ToString("D5", CultureInfo.InvariantCulture).Length;
			length += numberLength;
			return length;
		}
	}
}
