/*
 * Base class for writers that append GDT records to a caller-owned collection, splitting long 6228
 * free-text records as they are added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
	public class GdtLineCollectionWriter
	{
		protected readonly ICollection<GdtLine> _gdtLineCollection;

		public GdtLineCollectionWriter(ICollection<GdtLine> gdtLineCollection)
		{
			if (gdtLineCollection == null)
			{
				throw new ArgumentNullException("gdtLineCollection");
			}
			_gdtLineCollection = gdtLineCollection;
		}

		protected void WriteLine(GdtLine gdtLine)
		{
			// A 6228 record over 58 characters has a value over 51 characters, since 3 + 4 + 51 =
			// 58. It is replaced by a 6226 record holding the chunk count, then one 6228 record
			// per chunk of at most 51 characters. For example, a 120-character value gives 6226
			// "3" and chunks of 51, 51 and 18.
			if (gdtLine.Code == "6228" && gdtLine.CompleteLine.Length > 58)
			{
				foreach (GdtLine newLine in SplitLine(gdtLine))
				{
					_gdtLineCollection.Add(newLine);
				}
			}
			else
			{
				_gdtLineCollection.Add(gdtLine);
			}
		}
  
        static IEnumerable<string> Split(string str, int maxChunkSize)
        {
            for (int i = 0; i < str.Length; i += maxChunkSize)
                yield return str.Substring(i, Math.Min(maxChunkSize, str.Length - i));
        }

		IEnumerable<GdtLine> SplitLine(GdtLine gdtLine)
		{
		    var returnList = new List<GdtLine>();
            var chunks = Split(gdtLine.Value, 51).ToList();
            returnList.Add(new GdtLine("6226", chunks.Count().ToString(CultureInfo.InvariantCulture)));
            foreach(var thisChunk in chunks)
            {
                returnList.Add(new GdtLine(gdtLine.Code, thisChunk));
            }
            return returnList;
		}
	}
}
