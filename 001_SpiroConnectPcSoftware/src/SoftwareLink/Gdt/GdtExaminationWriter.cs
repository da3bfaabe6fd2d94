/*
 * Writes one examination as GDT lines by first emitting an 8402 line and the examination date,
 * then handing the examination to five injected writers in a fixed order. For a
 * SpirometryExamination the order is: forced summary, best forced results, relaxed summary, best
 * relaxed results, and finally the examination summary, which is the only writer that receives the
 * stage limit. Any other examination type produces just the first two lines. The constructor
 * rejects a null for each of the five writers, so Write can call every one without further checks.
 */
using System;
using System.Collections.Generic;
using LorveTor.Business;
using LorveTor.Business.Spirometry;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
    public class GdtExaminationWriter : GdtLineCollectionWriter, IExaminationWriter
    {
        private readonly ITestsSummaryWriter forcedTestsSummaryWriter;
        private readonly IExaminationSummaryWriter examinationSummaryWriter;
        private readonly IBestResultsWriter bestForcedResultsWriter;
        private readonly ITestsSummaryWriter relaxedTestsSummaryWriter;
        private readonly IBestResultsWriter bestRelaxedResultsWriter;

        /// <summary>
        /// Each null check throws ArgumentNullException naming its parameter before any field is
        /// assigned, so a partly built writer is never returned.
        /// </summary>
        public GdtExaminationWriter(ICollection<GdtLine> gdtLineCollection, 
                                    IExaminationSummaryWriter examinationSummaryWriter, 
                                    ITestsSummaryWriter forcedTestsSummaryWriter, 
                                    IBestResultsWriter bestForcedResultsWriter, 
                                    ITestsSummaryWriter relaxedTestsSummaryWriter, 
                                    IBestResultsWriter bestRelaxedResultsWriter)
            : base(gdtLineCollection)
        {
            if (examinationSummaryWriter == null)
            {
                throw new ArgumentNullException("examinationSummaryWriter");
            }

            if (forcedTestsSummaryWriter == null)
            {
                throw new ArgumentNullException("forcedTestsSummaryWriter");
            }

            if (bestForcedResultsWriter == null)
            {
                throw new ArgumentNullException("bestForcedResultsWriter");
            }

            if (relaxedTestsSummaryWriter == null)
            {
                throw new ArgumentNullException("relaxedTestsSummaryWriter");
            }

            if (bestRelaxedResultsWriter == null)
            {
                throw new ArgumentNullException("bestRelaxedResultsWriter");
            }

            this.examinationSummaryWriter = examinationSummaryWriter;
            this.forcedTestsSummaryWriter = forcedTestsSummaryWriter;
            this.bestForcedResultsWriter = bestForcedResultsWriter;
            this.relaxedTestsSummaryWriter = relaxedTestsSummaryWriter;
            this.bestRelaxedResultsWriter = bestRelaxedResultsWriter;
        }

        /// <summary>
        /// maxStageToExport is passed only to the summary writer; the four test and best-result
        /// writers receive just the examination and the patient.
        /// </summary>
        public void Write(IExamination examination, IPatient patient, ushort maxStageToExport)
        {
            // The empty 8402 line opens the examination block, and the date line follows it.
            WriteLine(new GdtLine("8402", ""));

            // Test Date
            WriteLine(new GdtLine("6200", examination.DateTime.ToString("ddMMyyyy")));
           
            // Non-spirometry examinations stop here, after the date line.
            SpirometryExamination spiroExam = examination as SpirometryExamination;
            if (spiroExam != null)
            {
                // Forced tests are written before relaxed ones, and each set is written as its
                // summary followed by its best results.
                WriteForcedTests(spiroExam, patient);
                WriteRelaxedTests(spiroExam, patient);
                this.examinationSummaryWriter.Write(spiroExam, maxStageToExport);
            }
        }

        private void WriteRelaxedTests(SpirometryExamination spiroExam, IPatient patient)
        {
            relaxedTestsSummaryWriter.Write(spiroExam, patient);
            bestRelaxedResultsWriter.Write(spiroExam, patient);
        }

        private void WriteForcedTests(SpirometryExamination spiroExam, IPatient patient)
        {
            forcedTestsSummaryWriter.Write(spiroExam, patient);
            bestForcedResultsWriter.Write(spiroExam, patient);
        }
    }
}
