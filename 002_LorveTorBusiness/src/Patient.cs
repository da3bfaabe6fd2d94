/*
 * Stores one patient's identity and body data and derives age, BMI, BSA and the normal value set
 * from them. The value set given to the constructor is only a fallback: NormalValueSet first maps
 * EthnicOrigin, so the chosen origin decides. The static helpers translate between origins, value
 * sets and default factors without needing an instance.
 */
using System;
using System.ComponentModel;

namespace LorveTor.Business
{
    public class Patient : IPatient
    {
        /// <summary>
        /// Returned by NormalValueSet only for an EthnicOrigin outside the named members, because
        /// every named member is mapped.
        /// </summary>
        private readonly NormalValueSetType _currentValueSet;

        public Patient(NormalValueSetType currentValueSet)
        {
            // EthnicOrigin starts at Unknown, which maps to Eccs. A new Patient therefore reports
            // Eccs whatever set it was built with, until its origin is changed.
            _currentValueSet = currentValueSet;
            Gender = Gender.Unspecified;
            EthnicOrigin = EthnicOrigin.Unknown;
        }

        /// <summary>
        /// Always builds a plain Patient, even when called on ExamPatient or ImportedPatient. A
        /// clone's Age is therefore counted from today, and imported Exams are not carried over.
        /// </summary>
        public IPatient DeepClone()
        {
            var clone = new Patient(_currentValueSet)
            {
                PatientId = PatientId,
                PatientNumber = PatientNumber,
                FirstName = FirstName,
                LastName = LastName,
                DateOfBirth = DateOfBirth,
                Gender = Gender,
                Height = Height,
                Weight = Weight,
                EthnicOrigin = EthnicOrigin,
                Factor = Factor,
                Smoker = Smoker,
                DateCreated = DateCreated,
                PackYears = PackYears
            };

            return clone;
        }

        public uint PatientId { get; set; }
        public string PatientNumber { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime DateOfBirth { get; set; }
        public Gender Gender { get; set; }

        public float Height { get; set; }
        public float Weight { get; set; }

        public EthnicOrigin EthnicOrigin { get; set; }
        /// <summary>
        /// PatientConstants sets its limits at 0.5 and 1.5; GetDefaultFactorForOrigin gives its
        /// default for each origin.
        /// </summary>
        public float Factor { get; set; }

        public DateTime? DateCreated { get; set; }

        public Smoker Smoker { get; set; }
        public ushort PackYears { get; set; }

        public float BMI
        {
            get
            {
                // Both must be positive, or 0 is returned instead of dividing by zero. Example:
                // 175 cm and 70 kg give 70 / 1.75² = 70 / 3.0625 ≈ 22.9.
                if (Height > 0 && Weight > 0)
                {
                    float hMeters = Height / 100f;
                    return (float)((Weight / (hMeters * hMeters)));
                }
                return 0;
            }
        }

        public float BSA
        {
            get
            {
                if (Height > 0 && Weight > 0)
                {
                    // Square root of height cm × weight kg / 3600, evaluated as (1.75 × 70) / 36 ≈
                    // 3.40, which gives about 1.84 for 175 cm and 70 kg.
                    float sqrt = (float)Math.Sqrt(Height / 100f * Weight / 36f);
                    return sqrt;
                }
                return 0;
            }
        }

        public virtual ushort Age
        {
            // Counted against DateTime.Today, so the result moves up on the birthday itself;
            // ExamPatient overrides this.
            get { return CalculateAgeFromDate(DateTime.Today); }
        }

        protected ushort CalculateAgeFromDate(DateTime dateTime)
        {
            // Takes the difference in calendar years, then subtracts one if the birthday is still
            // ahead in that year. Example: born in June and measured in March 24 years later gives
            // 24 at first. DateOfBirth is later than the date minus 24 years, so the result is 23.
            // With a difference of 0, nothing is subtracted.
            var age = dateTime.Year - DateOfBirth.Year;
            if (DateOfBirth > dateTime.AddYears(-age) && age > 0)
                age--;
            return (ushort)age;
        }

        public NormalValueSetType NormalValueSet
        {
            get
            {
                // Same grouping as GetNormalValueSetForOrigin, but an unmapped value falls back to
                // the constructor's set instead of Undefined.
                switch (EthnicOrigin)
                {
                    case EthnicOrigin.Unknown:
                    case EthnicOrigin.Caucasian:
                    case EthnicOrigin.NonCaucasian:
                    case EthnicOrigin.Hispanic:
                    case EthnicOrigin.Asian:
                    case EthnicOrigin.Polynesian:
                    case EthnicOrigin.AfroCaribbean:
                    case EthnicOrigin.Other:
                        return NormalValueSetType.Eccs;
                    case EthnicOrigin.GLI_Caucasian:
                    case EthnicOrigin.GLI_African_American:
                    case EthnicOrigin.GLI_North_East_Asian:
                    case EthnicOrigin.GLI_South_East_Asian:
                    case EthnicOrigin.GLI_Other_Mixed:
                        return NormalValueSetType.Gli;
                    case EthnicOrigin.Austrian_Caucasian:
                        return NormalValueSetType.Austrian;
                    case EthnicOrigin.Zapletal_Caucasian:
                    case EthnicOrigin.Zapletal_NonCaucasian:
                    case EthnicOrigin.Zapletal_Hispanic:
                    case EthnicOrigin.Zapletal_Asian:
                    case EthnicOrigin.Zapletal_Polynesian:
                    case EthnicOrigin.Zapletal_AfroCaribbean:
                    case EthnicOrigin.Zapletal_Other:
                        return NormalValueSetType.EccsZapletal;
                    case EthnicOrigin.GLIGlobal_Unknown:
                        return NormalValueSetType.GliGlobal;
                }
                return _currentValueSet;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the check and the call can't cause a null reference.
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Returns 0.9 for Asian and Polynesian, 0.87 for AfroCaribbean, and the same for their
        /// Zapletal_ variants. Every other origin, including the GLI_ and Austrian ones, gets 1.
        /// </summary>
        public static float GetDefaultFactorForOrigin(EthnicOrigin origin)
        {
            switch (origin)
            {
                case EthnicOrigin.Asian:
                case EthnicOrigin.Polynesian:
                    return 0.9f;
                case EthnicOrigin.AfroCaribbean:
                    return 0.87f;
                case EthnicOrigin.Zapletal_Asian:
                case EthnicOrigin.Zapletal_Polynesian:
                    return 0.9f;
                case EthnicOrigin.Zapletal_AfroCaribbean:
                    return 0.87f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Static form of the NormalValueSet mapping, returning Undefined for values outside the
        /// named members.
        /// </summary>
        public static NormalValueSetType GetNormalValueSetForOrigin(EthnicOrigin origin)
        {
            switch (origin)
            {
                case EthnicOrigin.Unknown:
                case EthnicOrigin.Caucasian:
                case EthnicOrigin.NonCaucasian:
                case EthnicOrigin.Hispanic:
                case EthnicOrigin.Asian:
                case EthnicOrigin.Polynesian:
                case EthnicOrigin.AfroCaribbean:
                case EthnicOrigin.Other:
                    return NormalValueSetType.Eccs;
                case EthnicOrigin.GLI_Caucasian:
                case EthnicOrigin.GLI_African_American:
                case EthnicOrigin.GLI_North_East_Asian:
                case EthnicOrigin.GLI_South_East_Asian:
                case EthnicOrigin.GLI_Other_Mixed:
                    return NormalValueSetType.Gli;
                case EthnicOrigin.Austrian_Caucasian:
                    return NormalValueSetType.Austrian;
                case EthnicOrigin.Zapletal_Caucasian:
                case EthnicOrigin.Zapletal_NonCaucasian:
                case EthnicOrigin.Zapletal_Hispanic:
                case EthnicOrigin.Zapletal_Asian:
                case EthnicOrigin.Zapletal_Polynesian:
                case EthnicOrigin.Zapletal_AfroCaribbean:
                case EthnicOrigin.Zapletal_Other:
                    return NormalValueSetType.EccsZapletal;
                case EthnicOrigin.GLIGlobal_Unknown:
                    return NormalValueSetType.GliGlobal;
            }
            return NormalValueSetType.Undefined;
        }
        /// <summary>
        /// Picks each set's Caucasian origin, GLIGlobal_Unknown for GliGlobal, and Unknown for
        /// Nhanes or Undefined. Passing the result to GetNormalValueSetForOrigin gives back the
        /// same set, except Nhanes and Undefined, which come back as Eccs.
        /// </summary>
        public static EthnicOrigin GetDefaultOriginforNormalSet(NormalValueSetType pset)
        {
            switch (pset)
            {
                case NormalValueSetType.Eccs:
                    return EthnicOrigin.Caucasian;
                case NormalValueSetType.Gli:
                    return EthnicOrigin.GLI_Caucasian;
                case NormalValueSetType.Austrian:
                    return EthnicOrigin.Austrian_Caucasian;
                case NormalValueSetType.EccsZapletal:
                    return EthnicOrigin.Zapletal_Caucasian;
                case NormalValueSetType.GliGlobal:
                    return EthnicOrigin.GLIGlobal_Unknown;
            }
            return EthnicOrigin.Unknown;
        }


    }
}
