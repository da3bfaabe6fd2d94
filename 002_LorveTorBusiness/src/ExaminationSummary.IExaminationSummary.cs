/*
 * Exam id and time plus patient identifiers and names, without the tests or patient object that
 * IExamination carries.
 */
using System;

namespace LorveTor.Business
{
    public interface IExaminationSummary
    {
        uint Id { get; set; }
        uint PatientId { get; set; }
        string PatientNumber { get; set; }
        string PatientFirstName { get; set; }
        string PatientLastName { get; set; }
        DateTime DateTime { get; set; }
    }
}
