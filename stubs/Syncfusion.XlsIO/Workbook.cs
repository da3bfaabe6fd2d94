// Stands in for Syncfusion.XlsIO.IWorkbooks, IWorkbook and IWorksheets (Syncfusion XlsIO, not to be had):
// only the members the Excel exporters call, kept in a ClosedXML XLWorkbook.
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;

namespace Syncfusion.XlsIO
{
    /// <summary>
    /// Creates workbooks.
    /// </summary>
    public interface IWorkbooks
    {
        /// <summary>
        /// A new workbook with the default three sheets "Sheet1" to "Sheet3".
        /// </summary>
        IWorkbook Create();

        /// <summary>
        /// A new workbook with one sheet for each name, in order.
        /// </summary>
        IWorkbook Create(string[] names);
    }

    /// <summary>
    /// A workbook: its sheets, and saving as xlsx.
    /// </summary>
    public interface IWorkbook
    {
        IWorksheets Worksheets { get; }

        void SaveAs(Stream stream);
    }

    /// <summary>
    /// The sheets of a workbook, 0-based.
    /// </summary>
    public interface IWorksheets
    {
        IWorksheet this[int index] { get; }

        /// <summary>
        /// Adds a sheet named "SheetN" at the end.
        /// </summary>
        IWorksheet Create();
    }

    internal class Workbooks : IWorkbooks
    {
        private readonly List<Workbook> _created = new List<Workbook>();

        public IWorkbook Create()
        {
            return Create(new[] { "Sheet1", "Sheet2", "Sheet3" });
        }

        public IWorkbook Create(string[] names)
        {
            var workbook = new Workbook(names);
            _created.Add(workbook);
            return workbook;
        }

        public void DisposeAll()
        {
            foreach (var workbook in _created)
            {
                workbook.Book.Dispose();
            }
            _created.Clear();
        }
    }

    internal class Workbook : IWorkbook, IWorksheets
    {
        public XLWorkbook Book { get; } = new XLWorkbook();

        public Workbook(string[] names)
        {
            foreach (var name in names)
            {
                Book.Worksheets.Add(name);
            }
        }

        public IWorksheets Worksheets => this;

        public IWorksheet this[int index] => new Worksheet(Book.Worksheet(index + 1));

        public IWorksheet Create()
        {
            // The first free "SheetN", as a new sheet is named in Excel.
            int number = Book.Worksheets.Count + 1;
            while (Book.Worksheets.Contains("Sheet" + number))
            {
                number++;
            }
            return new Worksheet(Book.Worksheets.Add("Sheet" + number));
        }

        public void SaveAs(Stream stream)
        {
            Book.SaveAs(stream);
        }
    }
}
