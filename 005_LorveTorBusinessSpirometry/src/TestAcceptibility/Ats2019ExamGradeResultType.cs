/*
 * Lists exam grades A to F, with U placed between E and F.
 */
namespace LorveTor.Business.Spirometry.TestAcceptibility
{
    public enum Ats2019ExamGradeResultType
    {
        A,
        B,
        C,
        D,
        E,
        U,
        F
    }
}
