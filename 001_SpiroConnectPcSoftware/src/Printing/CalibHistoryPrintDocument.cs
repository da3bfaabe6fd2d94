/*
 * Prints a calibration history as a landscape page with a localized heading and a 15-column table.
 * The constructor sets margins and orientation and stores the records. BuildPrintItemsList then
 * registers two delegates with the base document: PrintCalibHeader draws the heading, and
 * PrintCalibTable draws the slice of rows given by rowOffset and rowCount. Both the registration
 * and each drawing call build the table afresh from _linesToPrint through BuildPrintCalibTable.
 * That method turns every record into two rows via BuildCalibTableRow and
 * BuildSecondCalibTableRow.
 */
using LorveTor.Common;
using LorveTor.WindowsForms.Printing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using SpiroConnect.Common.Settings;

namespace SpiroConnectPcSoftware.Printing
{
    /// <summary>
    /// Column headers and the labels of the two row kinds all come from rp keys, so the printed
    /// text follows the resource provider's language.
    /// </summary>
    public class CalibHistoryPrintDocument : CustomPrintDocument
    {
        /// <summary>
        /// Each array is one record read by fixed index. Indices 1 to 21 are used and 0 is not, so
        /// every array needs at least 22 entries or building a row throws IndexOutOfRangeException.
        /// </summary>
        private readonly List<String[]> _linesToPrint;
        private readonly String appversion = "";
        private readonly IResourceProvider rp;
        private IContainer components;

        private readonly SpiroConnectSettings settings;

        public CalibHistoryPrintDocument(SpiroConnectSettings settings,String appName, String appVersion, IResourceProvider rp, List<String[]> linesToPrint)
            : base(appName, appVersion, rp)
        {
            // Margins are in hundredths of an inch, so 50 gives half an inch on every side.
            // Set as a whole: Mono reads the margins back only when a printer is installed.
            DefaultPageSettings.Margins = new Margins(50, 50, 50, 50);

            // Landscape is set on the document defaults and on the printer's own default page
            // settings. It is set again on e.PageSettings while printing, so the wide table keeps
            // its orientation whichever settings object is consulted.
            DefaultPageSettings.Landscape = true;
            DefaultPageSettings.PrinterSettings.DefaultPageSettings.Landscape = true;

            // printTitle and title1 are base fields. The title reuses the same CalibHistory key as
            // the section heading drawn by PrintCalibHeader.
            printTitle = true;
            title1 = rp.GetString("CalibHistory");
            this.rp = rp;
            _linesToPrint = linesToPrint;
            this.settings = settings;

            appversion = appVersion;
        }

        /// <summary>
        /// Runs the base list building first, then appends the header to headerList and the table
        /// to printList. The table built here from e is passed along with PrintCalibTable, and that
        /// delegate rebuilds its own copy each time it draws.
        /// </summary>
        protected override void BuildPrintItemsList(PrintPageEventArgs e, PrintPageEventArgs dummyPrintPageEventArgs)
        {
            base.BuildPrintItemsList(e, dummyPrintPageEventArgs);
            AddPrintItem(headerList,
                new PrintItemDelegate(PrintCalibHeader), e, dummyPrintPageEventArgs);
            AddTablePrintItem(printList,
                new PrintItemDelegate(PrintCalibTable),
                BuildPrintCalibTable(e, false),
                e,
                dummyPrintPageEventArgs);
        }

        /// <summary>
        /// Draws the localized heading at the left margin and the given y. The reported height is
        /// 0, so the heading adds nothing to the returned size. rowOffset and rowCount are not
        /// read.
        /// </summary>
        protected virtual Size PrintCalibHeader(PrintPageEventArgs e, int y,
            int rowOffset, int rowCount)
        {
            e.PageSettings.Landscape = true;
            var size = new Size(e.MarginBounds.Width, 0);
            var p = new Point(e.MarginBounds.Left, y);
            e.Graphics.DrawString(rp.GetString("CalibHistory"), fontSectionHeader,
                Brushes.Black, p);
            return size;
        }

        protected virtual Size PrintCalibTable(PrintPageEventArgs e, int y,
            int rowOffset, int rowCount)
        {
            // Rebuilt on each call, so rows reflect _linesToPrint at drawing time. rowOffset and
            // rowCount pick which rows of the table are drawn on this page.
            var table =  BuildPrintCalibTable(e,false);
            table.Draw(e, new Point(e.MarginBounds.Left, y), rowOffset, rowCount);
            // The returned height adds one line of fontValue to the table's measured height,
            // leaving a gap below it. With a table 400 high and a font line of 15, the reported
            // height is 415.
            return new Size(table.CalculateSize(e.Graphics).Width, table.CalculateSize(e.Graphics).Height + (int)fontValue.GetHeight(e.Graphics));
        }

        /// <summary>
        /// Builds 15 columns with IDs 0 to 14 and two rows per record, so n records give 2n rows.
        /// The row builders choose cell contents by column ID, not by position.
        /// </summary>
        protected virtual PrintTable BuildPrintCalibTable(PrintPageEventArgs e,
            Boolean bestOnly)
        {


            // The fixed widths of columns 0 to 13 add up to 2220 (300+120+300+100+300+300, plus
            // eight columns of 100). The result column takes whatever is left of the margin width,
            // so a width of 2500 leaves 280.
            var columnResult = e.MarginBounds.Width - 900 - 120 - 300 - 800 - 100;
            var table = new PrintTable();
            table.Columns.Add(new PrintTable.Column(0,
                rp.GetString("CalibHistory_date"), 300, StringAlignment.Near,
                StringAlignment.Near)); // Last Calib date
            table.Columns.Add(new PrintTable.Column(1,
                rp.GetString("CalibHistory_sn"), 120, StringAlignment.Near,
                StringAlignment.Near)); // SN spiro
            table.Columns.Add(new PrintTable.Column(2,
                rp.GetString("CalibHistory_username"), 300, StringAlignment.Near,
                StringAlignment.Near)); // Username
            table.Columns.Add(new PrintTable.Column(3,
                rp.GetString("CalibHistory_fw"), 100, StringAlignment.Near,
                StringAlignment.Near)); // Firmware
            table.Columns.Add(new PrintTable.Column(4,
               rp.GetString("CalibHistory_lastcal"), 300, StringAlignment.Near,
               StringAlignment.Near)); // DATE_LAST_CAL
            table.Columns.Add(new PrintTable.Column(5,
               rp.GetString("CalibHistory_lastcheck"), 300, StringAlignment.Near,
               StringAlignment.Near)); // DATE_LAST_CHECK
            table.Columns.Add(new PrintTable.Column(6,
            rp.GetString("CalibHistory_dir"), 100, StringAlignment.Near,
            StringAlignment.Near)); // dir
            table.Columns.Add(new PrintTable.Column(7,
            rp.GetString("CalibHistory_prevppl"), 100, StringAlignment.Near,
            StringAlignment.Near)); // prev ppl
            table.Columns.Add(new PrintTable.Column(8,
            rp.GetString("CalibHistory_newppl"), 100, StringAlignment.Near,
            StringAlignment.Near)); // new ppl
            table.Columns.Add(new PrintTable.Column(9,
            rp.GetString("CalibHistory_lowvol"), 100, StringAlignment.Near,
            StringAlignment.Near)); // low
            table.Columns.Add(new PrintTable.Column(10,
            rp.GetString("CalibHistory_midvol"), 100, StringAlignment.Near,
            StringAlignment.Near)); // mid
            table.Columns.Add(new PrintTable.Column(11,
            rp.GetString("CalibHistory_highvol"), 100, StringAlignment.Near,
            StringAlignment.Near)); // high
            table.Columns.Add(new PrintTable.Column(12,
            rp.GetString("CalibHistory_avevol"), 100, StringAlignment.Near,
            StringAlignment.Near)); // ave
            table.Columns.Add(new PrintTable.Column(13,
            rp.GetString("CalibHistory_err"), 100, StringAlignment.Near,
            StringAlignment.Near)); // err
            table.Columns.Add(new PrintTable.Column(14,
            rp.GetString("CalibHistory_result"), columnResult, StringAlignment.Near,
            StringAlignment.Near));

            e.PageSettings.Landscape = true;

            // Rows are added in pairs, keeping the first and second row of a record adjacent. With
            // no records the table holds only its header.
            foreach (var line in _linesToPrint)
            {
                var row1 = BuildCalibTableRow(line, table);
           
                table.Rows.Add(row1);
                var row2 = BuildSecondCalibTableRow(line, table);
                table.Rows.Add(row2);
            }

            // The title is left empty because the heading is drawn separately by PrintCalibHeader.
            table.Title = "";
            table.FontTitle = fontNormal;
            table.FontHeader = fontCalibHeader;
            table.FontRow = fontTableRow;
            return table;
        }

        /// <summary>
        /// Fills the first row of a record. Columns 0 to 5 get the identifying fields, the dir
        /// column gets the CalibHistory_exp label, and columns 7 to 14 get the even indices 6 to
        /// 20. One cell is added per column in column order, so an ID outside 0 to 14 would get no
        /// cell.
        /// </summary>
        protected virtual PrintTable.Row BuildCalibTableRow(String[] line, PrintTable table)
        {
            var row = new PrintTable.Row(false, false, null);
           

            foreach (var column in table.Columns)
            {
                switch (column.ID)
                {
                    case 0:
                        row.Cells.Add(new PrintTable.Cell(line[2])); 
                        break;
                    case 1:
                        row.Cells.Add(new PrintTable.Cell(line[1])); 
                        break;
                    case 2:
                        // Column 2 shows index 21, the last index read, out of sequence with the
                        // other columns.
                        row.Cells.Add(new PrintTable.Cell(line[21])); 
                        break;
                    case 3:
                        row.Cells.Add(new PrintTable.Cell(line[3])); 
                        break;
                    case 4:
                        row.Cells.Add(new PrintTable.Cell(line[4])); 
                        break;
                    case 5:
                        row.Cells.Add(new PrintTable.Cell(line[5])); 
                        break;
                    case 6:
                        row.Cells.Add(new PrintTable.Cell(rp.GetString("CalibHistory_exp")));  // dir
                        break;
                    case 7:
                        row.Cells.Add(new PrintTable.Cell(line[6])); // ppl
                        break;
                    case 8:
                        row.Cells.Add(new PrintTable.Cell(line[8])); // ppl
                        break;
                    case 9:
                        row.Cells.Add(new PrintTable.Cell(line[10])); 
                        break;
                    case 10:
                        row.Cells.Add(new PrintTable.Cell(line[12])); 
                        break;
                    case 11:
                        row.Cells.Add(new PrintTable.Cell(line[14])); 
                        break;
                    case 12:
                        row.Cells.Add(new PrintTable.Cell(line[16])); 
                        break;
                    case 13:
                        row.Cells.Add(new PrintTable.Cell(line[18])); 
                        break;
                    case 14:
                        row.Cells.Add(new PrintTable.Cell(line[20])); 
                        break;
                }
            }
           
            return row;
        }
        /// <summary>
        /// Fills the second row of a record. Columns 0 to 5 and 14 stay blank so the record's
        /// identifying fields print only once, and the dir column shows the CalibHistory_insp
        /// label. Columns 7 to 13 take the odd indices 7 to 19, each beneath the even index of the
        /// row above; for example, column 9 shows index 10 above and 11 below.
        /// </summary>
        protected virtual PrintTable.Row BuildSecondCalibTableRow(String[] line, PrintTable table)
        {
            var row = new PrintTable.Row(false, false,null);

            foreach (var column in table.Columns)
            {
                switch (column.ID)
                {
                    case 0:
                        row.Cells.Add(new PrintTable.Cell(""));
                        break;
                    case 1:
                        row.Cells.Add(new PrintTable.Cell(""));
                        break;
                    case 2:
                        row.Cells.Add(new PrintTable.Cell("")); 
                        break;
                    case 3:
                        row.Cells.Add(new PrintTable.Cell("")); 
                        break;
                    case 4:
                        row.Cells.Add(new PrintTable.Cell("")); 
                        break;
                    case 5:
                        row.Cells.Add(new PrintTable.Cell("")); 
                        break;
                    case 6:
                        row.Cells.Add(new PrintTable.Cell(rp.GetString("CalibHistory_insp"))); 
                        break;
                    case 7:
                        row.Cells.Add(new PrintTable.Cell(line[7]));
                        break;
                    case 8:
                        row.Cells.Add(new PrintTable.Cell(line[9])); // ppl
                        break;
                    case 9:
                        row.Cells.Add(new PrintTable.Cell(line[11])); 
                        break;
                    case 10:
                        row.Cells.Add(new PrintTable.Cell(line[13])); 
                        break;
                    case 11:
                        row.Cells.Add(new PrintTable.Cell(line[15])); 
                        break;
                    case 12:
                        row.Cells.Add(new PrintTable.Cell(line[17])); 
                        break;
                    case 13:
                        row.Cells.Add(new PrintTable.Cell(line[19])); 
                        break;
                    case 14:
                        row.Cells.Add(new PrintTable.Cell("")); 
                        break;
                }
            }

            return row;
        }

        /// <summary>
        /// Disposes the components container only when disposing is true and the container exists,
        /// then lets the base release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
