/*
 * Extends the generic examination repository with lookups by patient id and by exact DateTime, and
 * summary listings for one patient or all examinations.
 */
using System;
using System.Collections.Generic;
using LorveTor.Business;

namespace SpiroConnect.Common.DataAccess
{
    public interface IExaminationRepository : IRepository<IExamination>, IDisposable
    {
        IEnumerable<IExamination> GetByPatientId(uint patientId);
        IEnumerable<IExaminationSummary> GetExamSummariesByPatientId(uint patientId);
        IEnumerable<IExaminationSummary> GetExamSummaries();
        IExamination GetByDate(DateTime dateTime);
    }
}
