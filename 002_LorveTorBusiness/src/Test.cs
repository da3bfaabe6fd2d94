/*
 * Mutable record of one spirometry test: its ids, type, stage, time, device data, measurement list
 * and quality and best-test flags. Each property only stores and returns its value, with no
 * validation, derivation or notification. The acceptability, usability and accept-mask values are
 * whatever was last assigned, because nothing in this class computes them.
 */
using System;
using System.Collections.Generic;

namespace LorveTor.Business
{
    public class Test : ITest
    {
        private readonly IList<IMeasurement> _measurements;

        public Test()
        {
            // Created once, and Measurements has no setter, so callers add to and read from this
            // same list instance.
            _measurements = new List<IMeasurement>();
        }

        public DateTime DateTime { get; set; }

        public ushort Stage { get; set; }
        public TestType Type { get; set; }
        public IList<IMeasurement> Measurements { get { return _measurements; } }

        public uint ExaminationId { get; set; }
        public uint PatientId { get; set; }
        public uint Id { get; set; }

        private BestCriteria _isBest;
        
        /// <summary>
        /// A new test starts at None, the enum's zero value.
        /// </summary>
        public BestCriteria IsBest
        {
            get { return _isBest; }
            set { _isBest = value; }
        }

        private bool _isUserBest;

        public bool IsUserBest
        {
            get { return _isUserBest; }
            set { _isUserBest = value; }
        }

        private bool _Cough;

        /// <summary>
        /// Indicates if the cough of the patient allows to make the test valid
        /// </summary>
        public bool Cough
        {
            get { return _Cough; }
            set { _Cough = value; }
        }

        public string UnitSN { get; set; }
        public string DongleMAC { get; set; }
        public string FirmwareVersion { get; set; }

        bool _ForceGoodQuality;

        /// <summary>
        /// Backing fields for this and the flags below start as false, so a new test is neither
        /// forced good, excluded, acceptable nor usable.
        /// </summary>
        public bool ForceGoodQuality
        {
            get { return _ForceGoodQuality; }
            set { _ForceGoodQuality = value; }
        }

        private bool _Excluded;

        public bool Excluded
        {
            get { return _Excluded; }
            set { _Excluded = value; }
        }

        private bool _IsFev1Acceptable;

        public bool IsFev1Acceptable
        {
            get { return _IsFev1Acceptable; }
            set { _IsFev1Acceptable = value; }
        }

        private bool _IsFev1Usable;

        public bool IsFev1Usable
        {
            get { return _IsFev1Usable; }
            set { _IsFev1Usable = value; }
        }

        private bool _IsFvcAcceptable;

        public bool IsFvcAcceptable
        {
            get { return _IsFvcAcceptable; }
            set { _IsFvcAcceptable = value; }
        }

        private bool _IsFvcUsable;

        public bool IsFvcUsable
        {
            get { return _IsFvcUsable; }
            set { _IsFvcUsable = value; }
        }

        private bool _IsAts2019;

        public bool IsAts2019
        {
            get { return _IsAts2019; }
            set { _IsAts2019 = value; }
        }

        private uint _Fev1AcceptFlag;

        /// <summary>
        /// Stored as an opaque uint; Test never reads or sets individual bits of either mask.
        /// </summary>
        public uint Fev1AcceptFlag
        {
            get { return _Fev1AcceptFlag; }
            set {  _Fev1AcceptFlag = value;  }
        }

        private uint _FvcAcceptFlag;

        public uint FvcAcceptFlag
        {
            get { return _FvcAcceptFlag; }
            set {  _FvcAcceptFlag = value;  }
        }
    }
}
