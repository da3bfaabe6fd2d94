/*
 * Extends the generic test repository with lookups by exam, by patient within a date range, and a
 * test count.
 */
using System;
using System.Collections.Generic;
using LorveTor.Business;

namespace SpiroConnect.Common.DataAccess
{
    public interface IRelaxedTestRepository : IRepository<ITest>, IDisposable
    {
        IEnumerable<ITest> GetByExamId(uint examId);
        IEnumerable<ITest> GetByPatientForDates(uint patientId, DateTime startDate, DateTime endDate);
		uint CountTests();
    }
}
