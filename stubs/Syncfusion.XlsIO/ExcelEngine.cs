// Stands in for Syncfusion.XlsIO.ExcelEngine, ExcelVersion and IApplication (Syncfusion XlsIO, not to be had):
// only the members the Excel exporters call; workbooks are ClosedXML workbooks.
using System;

namespace Syncfusion.XlsIO
{
    /// <summary>
    /// File format of new workbooks. Only xlsx is written.
    /// </summary>
    public enum ExcelVersion
    {
        Xlsx
    }

    /// <summary>
    /// The spreadsheet application: its default version and its workbooks.
    /// </summary>
    public interface IApplication
    {
        ExcelVersion DefaultVersion { get; set; }

        IWorkbooks Workbooks { get; }
    }

    /// <summary>
    /// Entry point of the library; disposing it frees every workbook it created.
    /// </summary>
    public class ExcelEngine : IDisposable
    {
        private readonly ExcelApplication _application = new ExcelApplication();

        public IApplication Excel => _application;

        public void Dispose()
        {
            _application.WorkbookCollection.DisposeAll();
        }

        private class ExcelApplication : IApplication
        {
            public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Xlsx;

            public Workbooks WorkbookCollection { get; } = new Workbooks();

            public IWorkbooks Workbooks => WorkbookCollection;
        }
    }
}
