/*
 * Three PDF quality levels, declared in order Low, Medium, High with values 0, 1 and 2.
 */
namespace SpiroConnectPcSoftware.Printing
{
    public enum PdfQuality
    {

        Low,
        Medium,
        High
    }
}
