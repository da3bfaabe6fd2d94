using System.Collections.Generic;
using System.IO;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
	/// <summary>
	/// Writes each record on its own line, ended by the CR LF that the length field counts.
	/// </summary>
	public class GdtLineCollectionStreamWriter:StreamWriter
	{
		public GdtLineCollectionStreamWriter(Stream stream):base(stream)
		{
			NewLine = "\r\n";
		}
		
		public void Write(ICollection<GdtLine> gdtLineCollection)
		{
			foreach (var gdtLine in gdtLineCollection)
			{
				WriteLine(gdtLine.CompleteLine);
			}
		}
	}
}
