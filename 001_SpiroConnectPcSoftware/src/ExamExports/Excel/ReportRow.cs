/*
 * Plain containers for report text: a ReportRow is an ordered list of cell strings, and a
 * ReportBlock is an ordered list of rows. The constructors that take a single row or cell wrap it
 * in a new list; the list-taking ones keep the caller's list instead of copying it.
 */
using System.Collections.Generic;

namespace SpiroConnectPcSoftware.ExamExports.Excel
{
    public class ReportBlock
    {
        public IList<ReportRow> Rows { get; set; } = new List<ReportRow>();
        
        public ReportBlock()
        {
        }

        public ReportBlock(ReportRow row) : this(new List<ReportRow>{ row })
        {
        }

        public ReportBlock(IList<ReportRow> rows)
        {
            Rows = rows;
        }

        /// <summary>
        /// One row holding one empty cell, so writing it still takes up exactly one sheet row.
        /// </summary>
        public static ReportBlock EmptyRow()
        {
            return new ReportBlock(new ReportRow(""));
        }
    }

    public class ReportRow
    {
        public IList<string> Cells { get; set; } = new List<string>();

        public ReportRow()
        {
        }

        public ReportRow(IList<string> cells)
        {
            Cells = cells;
        }

        public ReportRow(string cell) : this(new List<string>{cell})
        {
        }
    }
}
