/*
 * Stages an import engine reports, plus Error; Unknown is the default zero value.
 */
namespace SpiroConnect.Common.DataImport
{
    public enum ImportStatus
    {
        Unknown,
        Detecting,
        Detected,
        ReceivingBulkData,
        Importing,
        Complete,
        Error,
		MergedDataReady
    }
}
