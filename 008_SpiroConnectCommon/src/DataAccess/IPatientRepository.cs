/*
 * Extends the generic patient repository with single-patient lookups that combine names, patient
 * number and DateTime values, a free-text Find, and recently accessed or recently created lists
 * sized by a count argument, plus a parameterless Test method.
 */
using System;
using System.Collections.Generic;
using LorveTor.Business;

namespace SpiroConnect.Common.DataAccess
{
    public interface IPatientRepository : IRepository<IPatient>, IDisposable
    {
        IPatient GetByPatientNumber(string patientNumber);
		IPatient GetByNameDob(string firstname, string lastname, DateTime dob);
        IPatient GetByDobDoc(DateTime dob,  DateTime DateCreated);
		IPatient GetByNameDobPatNum(string firstname, string lastname, DateTime dob, string patnum);
        void Test();
        ICollection<IPatient> Find(string searchText);
        ICollection<IPatient> GetRecentlyAccessed(int count);
        ICollection<IPatient> GetRecentlyCreated(int count);
    }
}
