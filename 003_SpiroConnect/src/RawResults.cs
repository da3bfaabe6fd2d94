/*
 * Holds one test's results: a fixed buffer of up to 2000 live flow, volume and time samples filled
 * in arrival order, an array of index values addressed by the Index enum, and quality and lung
 * age. getName and getUnits look an Index up in parallel name and unit tables.
 */
using System;

namespace SpiroConnect
{
	public struct LiveData
	{
		public int volume;
		public int flow;
		public int time;
		static public LiveData nullData;

		/// <summary>
		/// Static struct fields already start at zero; these assignments keep nullData as the
		/// all-zero sample that getPoint returns for positions it does not hold.
		/// </summary>
		static LiveData()
		{
			nullData.flow = 0;
			nullData.volume = 0;
			nullData.time = 0;
		}
	}

	public class RawResults
	{
		private const int MAX_LIVE_POINTS = 2000;

		public double[] index = new double[Convert.ToInt32(Index.NUM_INDICES)];
		LiveData[] liveData = new LiveData[MAX_LIVE_POINTS];
		int dataPoints = 0;
		/// <summary>
		/// getName and getUnits read these two tables at the Index's integer value, so entry k in
		/// each describes index[k], and both must keep the enum's order.
		/// </summary>
		static string [] indexNames = {"VC", "FEV0.75", "FEV1", "FEV3", "FEV6", "FVC", "PEF", "FEF25", "FEF50", "FEF75", "FEF25-75", "FIV1", "FIVC", "PIF", "FIF25", "FIF50", "FIF75", "MET25-75", "FET", "EVC", "IVC", "IC", "VT", "Ti", "Te", "IRV", "ERV", "Vext", "FEV0.75/VC", "FEV0.75/FVC", "FEV1/VC", "FEV1/FVC", "FEV3/VC", "FEV3/FVC", "FEV0.75/FEV6", "FEV1/FEV6", "FEF50/VC", "FEF50/FVC", "MMEF/FVC", "FIV1/FIVC", "R50", "Ti/Ttot", "VT/Ti", "FR", "MVV(ind)", "POSSIBLE_COUGH", "TIMETOPEF", "PREV_MIF", "TIDAL_UNSTABLE", "PLATEAU_DETECTED", "LOOP_START_TIME", "HESITATION_TIME" };
		static string[] indexUnits = { "L", "L", "L", "L", "L", "L", "L/S", "L/S", "L/S", "L/S", "L/S", "L", "L", "L/S", "L/S", "L/S", "L/S", "S", "S", "L", "L", "L", "L", "S", "S", "L", "L", "L", "%", "%", "%", "%", "%", "%", "%", "%", "%", "%", "%", "%", "%", "%", "%", "%", "L", "L", "S", "L/S", "", "", "S", "S" };

		// Spirometry Quality 
		public Quality quality;

		public double lungAge;

		static public string getName(Index i)
		{
			return indexNames[Convert.ToInt32(i)];
		}

		static public string getUnits(Index i)
		{
			return indexUnits[Convert.ToInt32(i)];
		}


		public void addPoint(LiveData point)
		{
			// Once 2000 samples are stored, further points are dropped without notice and
			// dataPoints stays at 2000.
			if (dataPoints < MAX_LIVE_POINTS)
			{
				this.liveData[dataPoints].flow = point.flow;
				this.liveData[dataPoints].volume = point.volume;
				this.liveData[dataPoints].time = point.time;
				dataPoints++;
			}
		}

		public int getCount()
		{
			return dataPoints;
		}

		public LiveData getPoint(int i)
		{
			// Positions at or past the stored count return nullData rather than unused zeroed
			// slots.
			if (i < dataPoints)
				return liveData[i];
			else
				return LiveData.nullData;
		}
	
	}
}
