using System;

namespace SpiroConnect.Common.DataImport
{

	/// <summary>
	/// The engine calls DetectSource before Start and sets its own status from SourceDetected and
	/// MergeDataReady.
	/// </summary>
	public interface IDataImportSource : IDisposable
	{
		/// <summary>
		/// Occurs when the source is detected (can we open it?) which triggers the import process to start.
		/// We need to cancel the process if we can't open the source.
		/// </summary>
		event EventHandler SourceDetected;

		/// <summary>
		/// Occurs after the merge process and indicates there is some data ready to import
		/// </summary>
		event EventHandler MergeDataReady;

		/// <summary>
		/// Attempts to see if the source is ready to start
		/// </summary>
		void DetectSource();

		/// <summary>
		/// Start the process of extracting patients and exams from the source
		/// </summary>
		void Start();

		/// <summary>
		/// Signal to stop the extraction process
		/// </summary>
		void Stop();

		/// <summary>
		/// Provides a running total of the current tests to merge (importing just the results; not patients and exams) for progress monitoring purposes
		/// </summary>
		int TotalTestsToMerge();
	}
}
