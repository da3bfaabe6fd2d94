/*
 * Holds one GDT record as a code, a value and the complete line text, and converts between them. A
 * record is a three-digit length, a four-character code and the value. The length also counts the
 * two line-break characters that end each record, so "0143101ABCDE" is 12 characters long but
 * carries length 14.
 */
using System;
using System.Globalization;
using System.Text;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
	public class GdtLine
	{
		public string Code { get; protected set; }

		private string _value;
		public string Value 
		{ 
			get 
			{
				return _value;
			} 
			set 
			{ 
				_value = value; 
				// Setting Value recomposes CompleteLine from Code, so Code must already be set;
				// ComposeLine throws while Code is null or empty.
				ComposeLine(Code, value); 
			} 
		}

		public string CompleteLine { get; protected set; }

		private const int LengthFieldLength = 3;
		private const int GdtCodeFieldLength = 4;

		public GdtLine(string completeLine) 
		{
			ParseLine(completeLine);
			// ParseLine sets Value, which recomposes CompleteLine; assigning the input afterwards
			// keeps the text as it was read.
			CompleteLine = completeLine;
		}

		public GdtLine(string code, string value) 
		{
			Code = code;
			Value = value;
			ComposeLine(code, value);
		}

		protected void ParseLine(string completeLine) 
		{
			if (completeLine == null)
			{
				throw new ArgumentNullException("completeLine", "Unable to Parse null data}");
			}
			if (completeLine != null && completeLine.Length < 7)
			{
				throw new ArgumentOutOfRangeException("completeLine",
					string.Format("Unable to Parse the following data =  {0}", completeLine));
			}
			// The length field must parse as an integer and equal the line length plus 2. The
			// value is everything after the code: for example, length 14 leaves 14 - 3 - 4 - 2 = 5
			// value characters.
			int specifiedLineLength = int.Parse(completeLine.Substring(0, LengthFieldLength), CultureInfo.InvariantCulture);
			if(completeLine.Length != (specifiedLineLength-2))
			{
			    throw new ArgumentOutOfRangeException("completeLine", string.Format("The specified length of the line does not match the actual length"));
			}
			Code = completeLine.Substring(LengthFieldLength, GdtCodeFieldLength);
			int valueMaxLen = specifiedLineLength - LengthFieldLength - GdtCodeFieldLength - 2;
			Value = completeLine.Substring(LengthFieldLength + GdtCodeFieldLength,valueMaxLen);
		}

		protected void ComposeLine(string code, string value) 
		{
            if (string.IsNullOrEmpty(code) || code.Length < 1)
			{
				throw new ArgumentException("code is missing or not long enough", "code");
			}
			// Values over 999 characters are refused. A null value is written as empty text, while
			// the Value property still holds null.
			if (value != null && value.Length > 999)
			{
				throw new ArgumentException("value length is out of range (0-999)", "value");
			}
			if (value == null)
			{
				value = "";
			}
			var completeLine = new StringBuilder(); 
			int actualLength = code.Length + value.Length + LengthFieldLength + 2;

			completeLine.Append(actualLength.ToString("D3", CultureInfo.InvariantCulture));
			completeLine.Append(code);
			completeLine.Append(value);
			CompleteLine = completeLine.ToString();
		}
	}
}
