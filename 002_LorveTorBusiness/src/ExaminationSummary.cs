/*
 * Plain property store implementing IExaminationSummary; no member checks or derives anything.
 */
namespace LorveTor.Business
{
    public class ExaminationSummary : IExaminationSummary
    {
        public uint Id { get; set; }
        public uint PatientId { get; set; }
        public string PatientNumber { get; set; }
        public string PatientFirstName { get; set; }
        public string PatientLastName { get; set; }
        public System.DateTime DateTime { get; set; }
    }
}
