/*
 * Contract for patient data, its deep copy, and values derived from it.
 */
using System;

namespace LorveTor.Business
{
    public interface IPatient: IDeepCloneable<IPatient>
    {
        uint PatientId { get; set; }

        string PatientNumber { get; set; }
        string FirstName { get; set; }
        string LastName { get; set; }
        DateTime DateOfBirth { get; set; }
        Gender Gender { get; set; }
        /// <summary>
        /// Read-only. Patient computes it against today, and ExamPatient computes it against the
        /// exam date.
        /// </summary>
        ushort Age { get; }
        float Height { get; set; }       // Height in cm
        float Weight { get; set; }       // Weight in kg
        EthnicOrigin EthnicOrigin { get; set; }
        float Factor { get; set; }

        DateTime? DateCreated { get; set; }

        Smoker Smoker { get; set; }
        ushort PackYears { get; set; }

        /// <summary>
        /// Both are derived from Height and Weight, and are 0 unless both are positive.
        /// </summary>
        float BMI { get; }
        float BSA { get; }

        NormalValueSetType NormalValueSet { get; }
    }
}
