/*
 * Extends the examination summary with counts of forced and relaxed tests, split into base and
 * post.
 */
namespace LorveTor.Business.Spirometry
{
    public class SpirometryExaminationSummary : ExaminationSummary
    {
        public uint ForcedBaseTestCount { get; set; }
        public uint ForcedPostTestCount { get; set; }
        public uint RelaxedBaseTestCount { get; set; }
        public uint RelaxedPostTestCount { get; set; }
    }
}
