// Stands in for Syncfusion.XlsIO.IWorksheet and IRange (Syncfusion XlsIO, not to be had):
// only the members the Excel exporters call, on ClosedXML sheets and cells.
using ClosedXML.Excel;

namespace Syncfusion.XlsIO
{
    /// <summary>
    /// One sheet: its name and its cells.
    /// </summary>
    public interface IWorksheet
    {
        string Name { get; set; }

        IRange Range { get; }
    }

    /// <summary>
    /// Cells of a sheet.
    /// </summary>
    public interface IRange
    {
        /// <summary>
        /// The cell at a 1-based row and column of the sheet.
        /// </summary>
        IRange this[int row, int column] { get; }

        /// <summary>
        /// The content of a single cell, kept as text; null for more than one cell.
        /// </summary>
        string Text { get; set; }
    }

    internal class Worksheet : IWorksheet
    {
        private readonly IXLWorksheet _sheet;

        public Worksheet(IXLWorksheet sheet)
        {
            _sheet = sheet;
        }

        public string Name
        {
            get => _sheet.Name;
            set => _sheet.Name = value;
        }

        public IRange Range => new Range(_sheet, null);
    }

    /// <summary>
    /// The whole sheet (no cell given) or one of its cells.
    /// </summary>
    internal class Range : IRange
    {
        private readonly IXLWorksheet _sheet;
        private readonly IXLCell _cell;

        public Range(IXLWorksheet sheet, IXLCell cell)
        {
            _sheet = sheet;
            _cell = cell;
        }

        public IRange this[int row, int column] => new Range(_sheet, _sheet.Cell(row, column));

        public string Text
        {
            get => _cell?.GetString();
            set
            {
                if (_cell == null)
                {
                    _sheet.Cells().Value = value ?? "";
                }
                else
                {
                    _cell.Value = value ?? "";
                }
            }
        }
    }
}
