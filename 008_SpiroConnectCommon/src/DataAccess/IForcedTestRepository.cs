/*
 * Extends the generic test repository with lookups by exam, by patient within a date range, a
 * count, and GetLatestSN.
 */
using System;
using System.Collections.Generic;
using LorveTor.Business;

namespace SpiroConnect.Common.DataAccess
{
    public interface IForcedTestRepository : IRepository<ITest>, IDisposable
    {
        IEnumerable<ITest> GetByExamId(uint examId);
        IEnumerable<ITest> GetByPatientForDates(uint patientId, DateTime startDate, DateTime endDate);
        string GetLatestSN();
		uint CountTests();
    }
}
