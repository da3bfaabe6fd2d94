/*
 * Keeps a list of test attempts, with current pointing at the one receiving data. startTest
 * appends and selects a new attempt, and addPoint, addIndex and getPoint forward to it, or do
 * nothing and return nullData while current is -1. findBest must run before getBest reflects the
 * list.
 */
using System;
using System.Collections.Generic;

namespace SpiroConnect
{
	public class Series
	{
		public List<RawResults> results;
		public int current;
		private int best;

		public Series()
		{
			results = new List<RawResults>();
			current = -1;
			best = -1;
		}

		public void startTest()
		{
			results.Add(new RawResults());
			current = results.Count - 1;
		}

		public void addPoint(LiveData point)
		{
			if (current >= 0)
				results[current].addPoint(point);
		}

		public void abort()
		{
			// The post-decrement removes the current attempt, then moves current to the previous
			// one, or to -1 after removing the first.
			if (current >= 0)
				results.RemoveAt(current--);		
		}

		public void addIndex(int i, double value)
		{
			if (current >= 0)
				results[current].index[i] = value;	
		}

		public void findBest()
		{
			// Starting at zero means only a positive FEV1+FVC sum can win, and the strict
			// comparison keeps the earlier attempt on ties: sums 3.1, 4.5, 4.5 give best = 1.
			double acc = 0.0;
			best = -1;

			for (int i = 0; i < results.Count; ++i)
			{
				double temp = results[i].index[(int)Index.FEV1] +  results[i].index[(int)Index.FVC];

				if (temp > acc)
				{
					acc = temp;
					best = i;
				}
			}
		}

		public int getBest()
		{
			return best;
		}

		public int GetCurrentTestsCount()
		{
			if (current >= 0)
				return results[current].getCount();
			else
				return 0;
		}

		public LiveData getPoint(int i)
		{
			if (current >= 0)
				return results[current].getPoint(i);
			else
				return LiveData.nullData;
		}

		public void Clear()
		{
			results.Clear();
			best = -1;
			current = -1;
		}
	}
}
