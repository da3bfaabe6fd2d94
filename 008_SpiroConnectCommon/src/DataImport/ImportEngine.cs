/*
 * Drives an import from an IDataImportSource by reacting to its events, passing each received
 * patient to SoftwareLinkPatientImporter, then adding that patient's exams and any not-yet-stored
 * tests through ExamService. Callers run Initialise to detect the source and then Start, while the
 * source's SourceDetected and MergeDataReady events move Status along. Bulk sources deliver the
 * whole list at once, and it is imported on a background worker. Patient-separated sources deliver
 * one patient per event, imported on the raising thread. Status and the counters are shared by
 * both paths and raise change events that a UI can watch.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SpiroConnect.Common.DataServices;
using SpiroConnect.Common.SoftwareLink;
using LorveTor.Business;
using LorveTor.Common.Async;

namespace SpiroConnect.Common.DataImport
{

	public class ImportEngine
	{
		#region Events
		public event EventHandler StatusChanged;
		public event EventHandler BulkDataProgressChanged;
		public event EventHandler ImportingPatient;
		public event EventHandler<InvalidPatientEventArgs> InvalidPatientDetected;
		public event EventHandler<ConflictingPatientEventArgs> ConflictingPatientDetected;
		public event EventHandler<ImportedPatientEventArgs> ImportingPatientComplete;
		public event EventHandler NewExamImported;
		public event EventHandler NewTestImported;
		#endregion Events


		#region Fields
		// Constructor-injected dependencies
		private readonly IDataImportSource importSource;
		private readonly SoftwareLinkPatientImporter patientImporter;
		private readonly ExamService examService;

		// status fields
		private ImportStatus status;
		/// <summary>
		/// Last value from a bulk source's progress event, written only through BulkDataProgress so
		/// that BulkDataProgressChanged fires.
		/// </summary>
		private int bulkDataProgress;

		#endregion Fields

		#region Constructors
		public ImportEngine(IDataImportSource importSource, SoftwareLinkPatientImporter patientImporter, ExamService examService)
		{
			// Record dependencies
			this.importSource = importSource;
			this.patientImporter = patientImporter;
			this.examService = examService;

			// wire up the events for validation failed and conflict
			this.patientImporter.PatientValidationFailed += PatientImporterOnPatientValidationFailed;
			this.patientImporter.ConflictingPatientDetected += PatientImporterOnConflictingPatientDetected;


			// wire up import source events
			this.importSource.SourceDetected += ImportSourceOnSourceDetected;
			this.importSource.MergeDataReady += ImportSourceOnReadyForMerge;
			// A source implementing both interfaces gets both sets of handlers wired, because the
			// two checks are independent rather than exclusive.
			if (importSource is IBulkDataImportSource)
			{
				var bulkImportSource = importSource as IBulkDataImportSource;
				bulkImportSource.BulkDataRecievedProgress += (sender, i) => BulkDataProgress = i;
				bulkImportSource.BulkDataComplete += BulkDataImportSourceOnBulkDataComplete;
			}
			if (importSource is IPatientSeparatedImportSource)
			{
				var patientSeparatedImportSource = importSource as IPatientSeparatedImportSource;
				patientSeparatedImportSource.ReceivedNewPatient += PatientSeperatedImportSourceOnReceivedNewPatient;
				patientSeparatedImportSource.Complete += PatientSeperatedImportSourceOnComplete;
			}
		}

		#endregion Constructors

		#region Event Handlers

		private void PatientSeperatedImportSourceOnComplete(object sender, EventArgs eventArgs)
		{
			Status = ImportStatus.Complete;
		}

		private void PatientImporterOnConflictingPatientDetected(object sender, ConflictingPatientEventArgs e)
		{
			// Always cancel to avoid the patient importer trying to do anything with the patient
			e.Cancel = true;
			ConflictingPatientsDetected++;
			if (ConflictingPatientDetected != null)
			{
				ConflictingPatientDetected(this, e);
			}
		}

		private void PatientImporterOnPatientValidationFailed(object sender, InvalidPatientEventArgs e)
		{
			// Always cancel to avoid the patient importer trying to do anything with the patient
			e.Cancel = true;
			InvalidPatientsDetected++;
			if (InvalidPatientDetected != null)
			{
				InvalidPatientDetected(this, e);
			}
		}

		/// <summary>
		/// Resets the per-run counters and imports the whole list on a background worker.
		/// CurrentPatient starts at 1 and rises after each patient, so with 3 patients it reads 1,
		/// 2, 3 during their imports and 4 at the end. Invalid, conflicting, exam and test counters
		/// are not reset here.
		/// </summary>
		private void BulkDataImportSourceOnBulkDataComplete(object sender, IList<ImportedPatient> receivedPatients)
		{
			CurrentPatient = 1;
			TotalPatients = receivedPatients.Count;
			SuccessfullyImportedPatents = 0;
			Status = ImportStatus.Importing;
			// The worker is given the calling thread's UI culture, and WorkerOnDoWork receives the
			// list as its argument.
			var worker = new LocalisedBackgroundWorker(Thread.CurrentThread.CurrentUICulture);
			worker.DoWork += WorkerOnDoWork;
			worker.RunWorkerCompleted += WorkerOnRunWorkerCompleted;
			worker.RunWorkerAsync(receivedPatients);
		}

		/// <summary>
		/// Imports on the thread that raised the event, one patient per call; TotalPatients is not
		/// set on this path.
		/// </summary>
		private void PatientSeperatedImportSourceOnReceivedNewPatient(object sender, ImportedPatient patient)
		{
			if (ImportingPatient != null)
			{
				ImportingPatient(this, new EventArgs());
			}
			ImportPatient(patient);
			CurrentPatient++;
		}

		private void WorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// An exception from any patient ends the loop, so later patients in the list are not
			// imported, and LastError keeps that exception.
			if (e.Error != null)
			{
				LastError = e.Error;
				Status = ImportStatus.Error;
				return;
			}
			Status = ImportStatus.Complete;
		}

		private void WorkerOnDoWork(object sender, DoWorkEventArgs args)
		{
			var patients = args.Argument as IList<ImportedPatient>;
			foreach (ImportedPatient patient in patients)
			{
				if (ImportingPatient != null)
				{
					ImportingPatient(this, new EventArgs());
				}
				ImportPatient(patient);
				CurrentPatient++;
			}
		}


		/// <summary>
		/// Exams are imported only when the importer returns true; a false return leaves the exams
		/// alone and the patient uncounted.
		/// </summary>
		private void ImportPatient(ImportedPatient patient)
		{
			if (patientImporter.Import(patient))
			{
				// Now import the exams
				foreach (IExamination exam in patient.Exams)
				{
					ImportExam(patient, exam);
				}
				
				// Counted only after all exams succeed, so an exception from ImportExam skips both
				// this count and the completion event.
				SuccessfullyImportedPatents++;
				if (ImportingPatientComplete != null)
				{
					ImportingPatientComplete(this, new ImportedPatientEventArgs(patient));
				}
			}
		}

		/// <summary>
		/// An exam is matched by its date and time, and only an existing exam belonging to this
		/// patient receives these tests; otherwise the exam is added for this patient.
		/// </summary>
		private void ImportExam(Patient patient, IExamination exam)
		{
			IExamination importedExam = examService.ExaminationRepository.GetByDate(exam.DateTime);
			if (importedExam == null || importedExam.PatientId != patient.PatientId)
			{
				// The incoming exam object itself is relinked and added, then used as
				// importedExam, so the tests below attach to its Id as it stands after
				// AddExamination.
				exam.PatientId = patient.PatientId;
				examService.AddExamination(exam);
				importedExam = exam;
				TotalNewExams++;
				if (NewExamImported != null)
				{
					NewExamImported(this, new EventArgs());
				}
			}

			// Now the tests
			var forcedTests = examService.ForcedTestRepository.GetByExamId(importedExam.Id);
			var relaxedTests = examService.RelaxedTestRepository.GetByExamId(importedExam.Id);

			foreach (ITest test in exam.Tests)
			{
				// Tests of any type other than forced or relaxed spirometry are skipped.
				if (test.Type == TestType.ForcedSpirometry)
				{
					if (!forcedTests.Any(o => o.DateTime == test.DateTime))
					{
						// Both ids come from the stored exam, so the test follows that exam's
						// patient whatever ids the incoming test carried.
						test.ExaminationId = importedExam.Id;
						test.PatientId = importedExam.PatientId;
						examService.AddTest(importedExam, test);
						TotalNewTests++;
						if (NewTestImported != null)
						{
							NewTestImported(this, new EventArgs());
						}
					}
				}
				else if (test.Type == TestType.RelaxedSpirometry && !relaxedTests.Any(o => o.DateTime == test.DateTime))
				{
					test.ExaminationId = importedExam.Id;
					test.PatientId = importedExam.PatientId;
					examService.AddTest(importedExam, test);
					TotalNewTests++;
					if (NewTestImported != null)
					{
						NewTestImported(this, new EventArgs());
					}
				}
			}
		}

		#endregion Event Handlers

		#region Properties

		/// <summary>
		/// Gets or sets the import status.
		/// </summary>
		/// <value>The status.</value>
		public ImportStatus Status
		{
			get { return status; }
			// Every assignment raises StatusChanged, even when the value is unchanged.
			protected set
			{
				status = value;
				if (StatusChanged != null)
				{
					StatusChanged(this, new EventArgs());
				}
			}
		}

		/// <summary>
		/// % progress indicator for importing process.
		/// </summary>
		/// <value>The display progress.</value>
		public int BulkDataProgress
		{
			get { return bulkDataProgress; }
			set
			{
				bulkDataProgress = value;
				if (BulkDataProgressChanged != null)
				{
					BulkDataProgressChanged(this, new EventArgs());
				}
			}
		}

		public int TotalPatients { get; set; }
		public int CurrentPatient { get; set; }
		public int SuccessfullyImportedPatents { get; set; }
		public int InvalidPatientsDetected { get; set; }
		public int ConflictingPatientsDetected { get; set; }
		public int TotalNewExams { get; set; }
		public int TotalNewTests { get; set; }
		/// <summary>
		/// Queried from the source on each read rather than cached.
		/// </summary>
		public int TotalTestsToMerge
		{
			get { return importSource.TotalTestsToMerge(); }
		}


		public Exception LastError { get; set; }

		#endregion Properties

		#region Event Handlers

		private void ImportSourceOnSourceDetected(object sender, EventArgs eventArgs)
		{
			Status = ImportStatus.Detected;
		}

		private void ImportSourceOnReadyForMerge(object sender, EventArgs eventArgs)
		{
			Status = ImportStatus.MergedDataReady;
		}

		#endregion Event Handlers

		#region Methods

		public void Initialise()
		{
			// Set before DetectSource so that a SourceDetected raised during that call leaves
			// Status at Detected instead of being overwritten.
			Status = ImportStatus.Detecting;
			importSource.DetectSource();
		}

		public void Start()
		{
			// Status is set before importSource.Start for the same reason, so events raised during
			// Start, such as Complete or BulkDataComplete, have the last word.
			if (importSource is IBulkDataImportSource)
			{
				Status = ImportStatus.ReceivingBulkData;
			}
			else
			{
				Status = ImportStatus.Importing;
			}
			importSource.Start();
		}

		public void Stop()
		{
		}

		#endregion Methods
	}
}
