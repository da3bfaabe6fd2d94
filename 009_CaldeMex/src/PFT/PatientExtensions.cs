using System;
using LorveTor.Business;

namespace CaldeMex.PFT
{
    /// <summary>
    /// Patient helpers used when building the report request.
    /// </summary>
    public static class PatientExtensions
    {
        /// <summary>
        /// Gets the patient's age in years, with the part of the year since the last birthday as a
        /// fraction, at the given date.
        /// </summary>
        public static double getAgeAsDouble(this IPatient patient, DateTime dateTime)
        {
            DateTime birth = patient.DateOfBirth.Date;
            int years = dateTime.Year - birth.Year;
            if (birth.AddYears(years) > dateTime.Date)
                years--;
            DateTime lastBirthday = birth.AddYears(years);
            double daysInYear = (lastBirthday.AddYears(1) - lastBirthday).TotalDays;
            return years + (dateTime.Date - lastBirthday).TotalDays / daysInYear;
        }
    }
}
