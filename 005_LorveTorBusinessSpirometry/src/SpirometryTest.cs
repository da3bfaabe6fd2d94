/*
 * A test holding live curve samples, pulse values, unit details and measurements looked up by
 * spirometry parameter.
 */
using System.Collections.Generic;
using System.Linq;

namespace LorveTor.Business.Spirometry
{
    public class SpirometryTest : Test, ISpirometryTest
    {
        /// <summary>
        /// These only set the lists' initial capacity; a List grows past them, and the setters may
        /// replace the lists.
        /// </summary>
        private const int MaxLivePoints = 2000;
        private const int MaxPulsePoints = 1000;
        
        public IList<LiveDataPoint> LiveData { get; set; }
        public IList<uint> PulseData { get; set; }

        public SpirometryTest() :
            base()
        {
            this.LiveData = new List<LiveDataPoint>(SpirometryTest.MaxLivePoints);
            this.PulseData = new List<uint>(SpirometryTest.MaxPulsePoints);

            UnitSN = "";
            DongleMAC = "";
            FirmwareVersion = "";
        }

        public IMeasurement GetMeasurement(SpirometryParameter param)
        {
            // Returns the first measurement whose Id equals the parameter's numeric value, or null
            // if none; AddMeasurement does not check for duplicates, so the earliest added wins.
            return this.Measurements.FirstOrDefault(o => o.Id == (uint)param);
        }

        public void AddMeasurement(SpirometryParameter param, double value)
        {
            this.Measurements.Add(new SpirometryMeasurement(param, value));
        }

        public void AddUnitDetails(string SN, string FW, string MAC)
        {
            UnitSN = SN;
            FirmwareVersion = FW;
            DongleMAC = MAC;
        }
    }
}
