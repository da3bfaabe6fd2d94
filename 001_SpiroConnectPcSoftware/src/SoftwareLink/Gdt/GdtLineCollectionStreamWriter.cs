using System.Collections.Generic;
using System.IO;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
	/// <summary>
	/// Writes each record on its own line. StreamWriter supplies the line ending that the length
	/// field counts.
	/// </summary>
	public class GdtLineCollectionStreamWriter:StreamWriter
	{
		public GdtLineCollectionStreamWriter(Stream stream):base(stream)
		{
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
