using System.Collections.Generic;
using LorveTor.Business;

namespace SpiroConnect.Devices
{
    /// <summary>
    /// Turns a complete tablet upload into patients carrying their examinations and tests, using
    /// the format defined in TabletDataFormat.
    /// </summary>
    public class TabletUploadParser
    {
        public IList<ImportedPatient> Parse(byte[] allData)
        {
            return TabletDataFormat.DecodeUpload(allData);
        }
    }
}
