/*
 * Patient that carries the exams imported with it. The list starts empty, and the given value set
 * is passed to Patient as its fallback.
 */
using System.Collections.Generic;

namespace LorveTor.Business
{
    public class ImportedPatient : Patient
    {
        public IList<IExamination> Exams { get; set; }

        public ImportedPatient(NormalValueSetType currentValueSet) : base(currentValueSet)
        {
            Exams = new List<IExamination>();
        }
    }
}
