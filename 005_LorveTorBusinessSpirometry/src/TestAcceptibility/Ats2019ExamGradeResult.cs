/*
 * Holds one stage's ATS 2019 grading outcome: the stage number, the FVC and FEV1 grades as enum
 * values, and a short summary message.
 */
namespace LorveTor.Business.Spirometry.TestAcceptibility
{
  public class Ats2019ExamGradeResult
  {
    private string message;
    public int Stage { get; set; }

    public string Message
    {
      get { return message; }
      set { message = value; }
    }

    public Ats2019ExamGradeResultType FvcGrade { get; set; }
    public Ats2019ExamGradeResultType Fev1Grade { get; set; }
  }
}
