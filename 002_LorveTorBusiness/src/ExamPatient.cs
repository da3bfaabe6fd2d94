/*
 * Patient copy tied to one examination, whose Age is counted at the exam date instead of today.
 */
using System;

namespace LorveTor.Business
{
    public class ExamPatient: Patient
    {
        /// <summary>
        /// Fixed at construction; Age is recomputed from it on every read.
        /// </summary>
        private readonly DateTime examDateTime;

        /// <summary>
        /// Copies each stored field from the given patient. That patient's NormalValueSet becomes
        /// this instance's fallback set, but the copied EthnicOrigin still decides NormalValueSet
        /// first.
        /// </summary>
        public ExamPatient(DateTime examDateTime, IPatient patient) : base(patient.NormalValueSet)            
        {
            this.examDateTime = examDateTime;
            PatientId = patient.PatientId;
            PatientNumber = patient.PatientNumber;
            FirstName = patient.FirstName;
            LastName = patient.LastName;
            DateOfBirth = patient.DateOfBirth;
            Gender = patient.Gender;
            Height = patient.Height;
            Weight = patient.Weight;
            EthnicOrigin = patient.EthnicOrigin;
            Factor = patient.Factor;
            Smoker = patient.Smoker;
            PackYears = patient.PackYears;
        }
        /// <summary>
        /// agrega el calculo de la edad en una fecha de examen en particular
        /// </summary>
        public override ushort Age
        {
            get
            {
                return CalculateAgeFromDate(examDateTime);
            }
        }

    }
}
