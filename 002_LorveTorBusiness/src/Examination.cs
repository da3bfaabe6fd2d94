/*
 * Mutable exam record that links a patient id and patient to its list of tests.
 */
using System.Collections.Generic;

namespace LorveTor.Business
{
    public class Examination : IExamination
    {
        public Examination()
        {
            // Starts with an empty test list and two three-character grade arrays filled with
            // '\0', so none of them is null after construction.
            _tests = new List<ITest>();
            Fev1Grade = new char[3];
            FvcGrade = new char[3];
        }
        private IList<ITest> _tests;

        public uint Id { get; set; }
        public uint PatientId { get; set; }
        public System.DateTime DateTime { get; set; }
        public IList<ITest> Tests { get { return _tests; } set { _tests = value; } }
        public string ExamNotes { get; set; }
        public IPatient Patient { get; set; }
        public char[] Fev1Grade { get; set; }
        public char[] FvcGrade { get; set; }
        public bool isAts2019 { get; set; }
    }
}
