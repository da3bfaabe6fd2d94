/*
 * Column IDs that the table builders give their columns and then match in their row builders'
 * switch statements. VC and FEV1 share the value 5, but they are only ever used in separate
 * tables.
 */
namespace SpiroConnectPcSoftware.Printing
{
    public class TestSummaryTableColumns
    {
        public const int Column_Stage = 0;
        public const int Column_Date = 1;
        public const int Column_Time = 2;
        public const int Column_Quality = 3;
        public const int Column_Var = 4;
        public const int Column_VC = 5;
        public const int Column_FEV1 = 5;
        public const int Column_FVC = 6;
        public const int Column_PEF = 8;
        public const int Column_FEV1FVC = 9;
    }
}
