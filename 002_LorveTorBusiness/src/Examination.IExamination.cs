/*
 * Contract for an exam: its ids and time, the tests taken, notes, the patient, FEV1 and FVC grade
 * characters, and the isAts2019 flag.
 */
using System;
using System.Collections.Generic;

namespace LorveTor.Business
{
    public interface IExamination
    {
        uint Id { get; set; }
        uint PatientId { get; set; }
        DateTime DateTime { get; set; }
        IList<ITest> Tests { get; set; }
        string ExamNotes { get; set; }
        IPatient Patient { get; set; }
        Char[] Fev1Grade { get; set; }
        Char[] FvcGrade { get; set; }

        bool isAts2019 { get; set; }
    }
}
