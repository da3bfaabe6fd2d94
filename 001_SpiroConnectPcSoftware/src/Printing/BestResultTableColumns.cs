/*
 * Fixed column IDs for the printed best-results table. The builder gives each column one of these
 * IDs when it adds the column, then switches on the ID to fill each row's cell, so the values must
 * stay distinct. Gaps left by omitted columns don't matter, because cells follow the table's own
 * column list.
 */
namespace SpiroConnectPcSoftware.Printing
{
    public class BestResultTableColumns
    {
        public const int ColumnResultIndice = 0;
        public const int ColumnResultBase = 1;
        public const int ColumnResultBaseRatio = 2;
        public const int Column_ResultBaseZscore = 3;
        public const int Column_ResultBasePercentile = 4;
        public const int ColumnResultPost1 = 5;
        public const int ColumnResultPost1Ratio = 6;
        public const int Column_ResultPost1Zscore = 7;
        public const int Column_ResultPost1Percentile = 8;
        public const int ColumnResultPost1Chg = 9;
        public const int ColumnResultPost1ChgDivPred = 10;
        public const int ColumnResultPost2 = 11;
        public const int ColumnResultPost2Ratio = 12;
        public const int Column_ResultPost2Zscore = 13;
        public const int Column_ResultPost2Percentile = 14;
        public const int ColumnResultPost2Chg = 15;
        public const int ColumnResultPost2ChgDivPred = 16;
        public const int ColumnResultPred = 17;
        public const int ColumnResultPredLln = 18;
        public const int ColumnResultStDev = 19;
    }
}
