/*
 * Lays out and prints a multi-page document in two phases on top of the .NET PrintDocument. On the
 * first PrintPage call, PerformPrintPage runs BuildPrintItemsList, which invokes each draw routine
 * once to measure it. AddPrintItem and AddTablePrintItem then give every item a page number and a
 * Y position in printList, moving down with the shared cursorLocationY and counting pages in
 * totalPages. Each later call draws only the items tagged with the current page, plus a header
 * (pages after the first) and a footer. PrintTable supplies tabular content whose rows can be
 * split across pages by row offset and row count. OnBeginPrint resets currPage, totalPages and
 * printList, so each print job rebuilds its layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using LorveTor.Common;

/// <summary>
/// Base print subclass for full dynamic control of print job, utilising .Net PrintDocument
/// </summary>
namespace LorveTor.WindowsForms.Printing
{
    /// <summary>
    /// Base print document that subclasses extend by overriding BuildPrintItemsList and the header
    /// and footer routines. All coordinates it computes are in GraphicsUnit.Document, which is
    /// 1/300 inch.
    /// </summary>
    public class CustomPrintDocument : PrintDocument
    {

        #region Variables

        /// <summary>
        /// These fonts are static, so every instance of the document shares them.
        /// </summary>
        protected static string fontName = "Calibri";
        public static Font fontLabel = new(fontName, 8.25f, FontStyle.Bold);
        public static Font fontNormal = new(fontName, 8.25f, FontStyle.Regular);
        public static Font fontSmall = new(fontName, 7.0f, FontStyle.Regular);
        public static Font fontTableTitle = new(fontName, 7.0f, FontStyle.Bold);

        private readonly string _appName;
        private readonly string _appVersion;
        protected readonly IResourceProvider _resourceProvider;

        /// <summary>
        /// These values are in document units because they are compared with the scaled margin
        /// bounds. headerHeight is kept free at the top of every page after the first, where
        /// PrintHeader draws.
        /// </summary>
        public const int VerticalPixelGap = 12, footerHeight = 35, headerHeight = 100;
        /// <summary>
        /// Zero-based index of the page being printed, checked against PrintItem.Page.
        /// </summary>
        protected uint currPage;
        /// <summary>
        /// Moving Y cursor used only while the layout is built; it points to where the next item
        /// will be placed.
        /// </summary>
        protected int cursorLocationX, cursorLocationY;
        protected Font fontFooter;
        protected Font fontPageTitle1;
        protected Font fontPageTitle2;
        public Font fontSectionHeader = new Font(fontName, 10.0f, FontStyle.Bold);
        
        protected Font fontTableRow;
        
        protected Font fontValue;
        /// <summary>
        /// Layout result: one entry per item, or per table fragment, each tagged with its page and
        /// Y position.
        /// </summary>
        protected List<PrintItem> printList;
        /// <summary>
        /// Items drawn at their stored Y positions on every page except the first.
        /// </summary>
        protected List<PrintItem> headerList;

        /// <summary>
        /// When false, PrintTitleBanner draws nothing and reports a zero size.
        /// </summary>
        protected bool printTitle = true;
        protected Font fontCalibHeader;

        /// <summary>
        /// If set to true, renders in greyscale
        /// </summary>
        protected bool renderGreyScale;

        /// <summary>
        /// Text for the two title lines that PrintTitleBanner draws one above the other.
        /// </summary>
        protected string title1;
        protected string title2;

        /// <summary>
        /// Zero-based index of the last page, so the job prints totalPages + 1 pages.
        /// </summary>
        protected uint totalPages;

        #endregion Variables



        /// <summary>
        /// Stores the app name and version shown in the footer, and the resource provider used to
        /// localise the page label.
        /// </summary>
        public CustomPrintDocument(string appName, string appVersion, 
            IResourceProvider resourceProvider)
        {
            _appName = appName;
            _appVersion = appVersion;
            _resourceProvider = resourceProvider;

            fontPageTitle1 = new Font(fontName, 14.0f, FontStyle.Bold);
            fontPageTitle2 = new Font(fontName, 10.0f, FontStyle.Regular);
            fontValue = new Font(fontName, 8.25f, FontStyle.Regular);
            // This assigns the static field, so each new instance replaces the title font seen by
            // all instances.
            fontTableTitle = new Font(fontName, 7.0f, FontStyle.Bold);
            fontTableRow = new Font(fontName, 7.0f, FontStyle.Regular);
            fontFooter = new Font(fontName, 7.0f, FontStyle.Regular);
            fontCalibHeader = new Font(fontName, 6.0f, FontStyle.Bold);

            // Starts empty; BuildPrintItemsList fills it on the first page of each job.
            printList = new List<PrintItem>(10);
            headerList = new List<PrintItem>(2);
        }

        ~CustomPrintDocument()
        {
            fontPageTitle1 = null;
            fontPageTitle2 = null;
            fontSectionHeader = null;
        }

        #region Printing

        /// <summary>
        /// Resetting currPage to 0 makes the next PerformPrintPage rebuild the layout from scratch,
        /// so a document printed twice does not keep stale items.
        /// </summary>
        protected override void OnBeginPrint(PrintEventArgs e)
        {
            this.currPage = 0u;
            this.totalPages = 0u;
            this.printList.Clear();
            base.OnBeginPrint(e);
        }

        /// <summary>
        /// The base call raises the PrintPage event before this class draws. The returned flag
        /// tells the framework whether to call again for another page.
        /// </summary>
        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            e.HasMorePages = this.PerformPrintPage(e);
        }

        /// <summary>
        /// Draws one page and returns true while pages remain. On the first call it also builds the
        /// whole layout, because the total page count is only known after every item has been
        /// measured.
        /// </summary>
        public virtual bool PerformPrintPage(PrintPageEventArgs e)
        {
            // Document units are 1/300 inch, while MarginBounds is in hundredths of an inch, so
            // the margins are multiplied by 3. For example, a left margin of 100 becomes 300.
            // Taking 1 off the width and height puts the scaled Right and Bottom one unit inside
            // the scaled margin: a width of 650 becomes 1949, so Right is 2249 instead of 2250.
            e.Graphics.PageUnit = GraphicsUnit.Document;
            var newPageLocation = new Point((int)Math.Round((double)e.MarginBounds.Left * 3.0), (int)Math.Round((double)e.MarginBounds.Top * 3.0));
            var newPageSize = new Size(e.MarginBounds.Width * 3 - 1, e.MarginBounds.Height * 3 - 1);
            var newMarginBounds = new Rectangle(newPageLocation, newPageSize);
            var newPageSettings = e.PageSettings;
            // The new arguments carry the scaled margins but keep the original PageBounds and
            // PageSettings.
            var newEventArgs = new PrintPageEventArgs(e.Graphics, newMarginBounds, e.PageBounds, newPageSettings);
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // The layout cursor starts from the scaled top margin, matching the bounds of
            // newEventArgs that AddPrintItem and AddTablePrintItem compare it against.
            this.cursorLocationY = newMarginBounds.Top;

            // The layout is built only on the first page, because every later page reuses
            // printList and totalPages.
            if (this.currPage == 0)
            {
                // Measures, etc but doesnt actually draw anything
                var dummyPrintPageEventArgs = this.CreateDummyPrintPageEventArgs(e);
                this.BuildPrintItemsList(newEventArgs, dummyPrintPageEventArgs);
                // The dummy arguments share e.Graphics, so measuring the items actually drew them.
                // Clearing to white removes that output before the items are drawn at their real
                // positions.
                e.Graphics.Clear(Color.White);
            }
            else
            {
                // Page 0 gets no header, while every later page draws headerList into the
                // headerHeight band that AddPrintItem leaves free.
                this.PrintHeader(newEventArgs);
            }

            foreach (PrintItem item in this.printList)
            {
                // Only items assigned to this page are drawn, each at the Y position fixed during
                // layout.
                if (item.Page == this.currPage)
                    item.DrawRoutine.Invoke(newEventArgs, item.YPos, item.RowOffset, item.RowCount);
            }
            this.PrintFooter(newEventArgs);
            this.currPage++;
            // Example: with totalPages = 1, after page 0 currPage becomes 1 and 1 <= 1 asks for
            // another page; after page 1 currPage becomes 2 and printing stops.
            return this.currPage <= this.totalPages;
        }

        protected virtual void PrintHeader(PrintPageEventArgs e)
        {
            // Header items are drawn at their stored YPos with their stored row range, the same
            // way body items are drawn.
            foreach (PrintItem item in this.headerList)
            {
                PrintItemDelegate drawRoutine = item.DrawRoutine;
                drawRoutine.Invoke(e, item.YPos, item.RowOffset, item.RowCount);
            }
        }

        protected virtual void PrintPageNumber(PrintPageEventArgs e)
        {
            // Both counters are zero-based, so 1 is added for display. For example, currPage 0
            // with totalPages 2 shows the localised "Page" label followed by "1 / 3".
            var pageString = string.Format("{0} {1} / {2}", _resourceProvider.GetString("Page"), this.currPage + 1u, this.totalPages + 1u);
            int fontHeight = (int)this.fontFooter.GetHeight(e.Graphics);
            // The text box is one footer line high, its bottom edge on the bottom margin, and
            // spans the full margin width so that centring works.
            Rectangle fontsize = new Rectangle(e.MarginBounds.Left, e.MarginBounds.Bottom - fontHeight, e.MarginBounds.Width, fontHeight);
            StringFormat alignment = new StringFormat();
            alignment.Alignment = StringAlignment.Center;
            alignment.LineAlignment = StringAlignment.Near;
            e.Graphics.DrawString(pageString, this.fontFooter, Brushes.DarkGray, fontsize, alignment);
        }

        protected virtual void PrintFooter(PrintPageEventArgs e)
        {
            this.PrintPageNumber(e);
            using (Pen footerLinePen = new(Brushes.Gray, 3.0f))
            {
                // The rule is 3 units thick and sits footerHeight above the bottom margin; the
                // footer texts below start at the same Y.
                e.Graphics.DrawLine(footerLinePen, e.MarginBounds.Left, e.MarginBounds.Bottom - footerHeight, e.MarginBounds.Right, e.MarginBounds.Bottom - footerHeight);
            }
            // The application name and version go on the left of the footer, indented 10 units
            // from the margin.
            string barLeft = string.Format("{0} v{1}", _appName, _appVersion);
            e.Graphics.DrawString(barLeft, fontFooter, Brushes.DarkGray, new PointF(e.MarginBounds.Left + 10.0f, e.MarginBounds.Bottom - footerHeight));
            // The time is read each time a page is drawn and formatted with the current culture's
            // default format.
            string barRight = DateTime.Now.ToString();
            // The string is measured so it can be right-aligned against the right margin.
            int textSpace = (int)Math.Ceiling(e.Graphics.MeasureString(barRight, this.fontFooter).Width);
            e.Graphics.DrawString(barRight, this.fontFooter, Brushes.DarkGray, new PointF(e.MarginBounds.Right - textSpace, e.MarginBounds.Bottom - footerHeight));
        }

        /// <summary>
        /// Draws the two title lines and a grey rule under them, and returns the space used so
        /// AddPrintItem can place the next item. rowOffset and rowCount are ignored.
        /// </summary>
        protected virtual Size PrintTitleBanner(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
        {
            if (this.printTitle)
            {
                SizeF firstTextSpace = e.Graphics.MeasureString(title1, fontPageTitle1, e.MarginBounds.Width);
                // The measured height is replaced with the font's single-line height, so each
                // title is given exactly one line of vertical space.
                firstTextSpace.Height = (int)this.fontPageTitle1.GetHeight(e.Graphics);
                var firstRectangle = new Rectangle(e.MarginBounds.Left, y, e.MarginBounds.Width, (int)firstTextSpace.Height);
                e.Graphics.DrawString(title1, fontPageTitle1, Brushes.Black, firstRectangle);
                SizeF secondTextSpace = e.Graphics.MeasureString(title2, fontPageTitle2, e.MarginBounds.Width);
                secondTextSpace.Height = (int)this.fontPageTitle2.GetHeight(e.Graphics);
                var secondRectangle = new Rectangle(e.MarginBounds.Left, y + (int)firstTextSpace.Height, e.MarginBounds.Width, (int)secondTextSpace.Height);
                e.Graphics.DrawString(title2, fontPageTitle2, Brushes.Black, secondRectangle);
                // Combining the two line rectangles gives the banner's full height; its width is
                // then forced to the margin width so the rule spans the page.
                Rectangle totalRectangle = Rectangle.Union(firstRectangle, secondRectangle);
                totalRectangle.Width = e.MarginBounds.Width;
                using (Pen linePen = new(Brushes.Gray, 3.0f))
                {
                    e.Graphics.DrawLine(linePen, totalRectangle.Left, totalRectangle.Bottom, totalRectangle.Right, totalRectangle.Bottom);
                }
                return new Size(e.MarginBounds.Width, totalRectangle.Height);
            }
            else
            {
                // Even when the title is hidden, AddPrintItem still adds VerticalPixelGap after
                // this zero-height item.
                return new Size(0, 0);
            }
        }

        /// <summary>
        /// Builds the layout in the order items should appear. Overrides that call AddPrintItem or
        /// AddTablePrintItem after the base call append further content below the title banner.
        /// </summary>
        protected virtual void BuildPrintItemsList(PrintPageEventArgs e, PrintPageEventArgs dummyPrintPageEventArgs)
        {
            this.AddPrintItem(this.printList, new PrintItemDelegate(this.PrintTitleBanner), e, dummyPrintPageEventArgs);
        }

        protected virtual PrintPageEventArgs CreateDummyPrintPageEventArgs(PrintPageEventArgs e)
        {
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // The dummy arguments share the real Graphics, so sizes come out in its current units,
            // but they carry the unscaled MarginBounds of the original event.
            var dummyPrintPageEventArgs = new PrintPageEventArgs(e.Graphics, e.MarginBounds, e.PageBounds, e.PageSettings);

            // measures, etc but doesnt actually draw anything
            return dummyPrintPageEventArgs;
        }

        /// <summary>
        /// Places one item by measuring it, moving to a new page if it would cross the footer,
        /// recording its page and Y, and moving the cursor past it.
        /// </summary>
        protected virtual void AddPrintItem(List<PrintItem> printItemList, PrintItemDelegate printDelegate, PrintPageEventArgs e, PrintPageEventArgs dummy)
        {
            // The draw routine doubles as a measurement: it is called at Y = 0 with no row range,
            // and only the Size it returns is used.
            Size itemSize = printDelegate.Invoke(dummy, 0, 0, 0);

            // Example: with the limit at 2965, the cursor at 2900 and an item 100 high, 3000 is
            // not below 2965, so the item moves to a new page. The cursor becomes Top + 100, e.g.
            // 400, and the next item starts at 400 + 100 + 12 = 512.
            if (!this.FitsOnPage(e, this.cursorLocationY, itemSize.Height))
            {
                this.totalPages++;
                // new page so reset Y position
                this.cursorLocationY = e.MarginBounds.Top + headerHeight;
            }
            // A row offset and row count of 0 mean a whole, unsplit item.
            printItemList.Add(new PrintItem(this.totalPages, this.cursorLocationY, printDelegate, 0, 0));
            // increment Y position for next object
            this.cursorLocationY += itemSize.Height + VerticalPixelGap;
        }

        /// <summary>
        /// Places a table, splitting its rows across pages when it does not fit. Each fragment is
        /// its own PrintItem carrying the starting row and the number of rows to draw.
        /// </summary>
        protected virtual void AddTablePrintItem(List<PrintItem> printItemList, PrintItemDelegate printDelegate, PrintTable table, PrintPageEventArgs e, PrintPageEventArgs dummy)
        {
            var tableSize = table.CalculateSize(e.Graphics);
            int calculatedHeight = tableSize.Height;
            int rowOffset = 0;
            while (!this.FitsOnPage(e, this.cursorLocationY, calculatedHeight))
            {
                int remainingSpace = this.SpaceOnPage(e, this.cursorLocationY);
                // Every fragment redraws the title and the header row, so their heights are taken
                // from the remaining space first. Example: with 500 remaining, a title of 30 and a
                // header font of 28 (28 + 15 + 15 = 58), 412 is left for rows.
                int availableSpace = remainingSpace - (int)table.FontTitle.GetHeight(e.Graphics) - (int)(table.FontHeader.GetHeight(e.Graphics) + PrintTable.vBorderHeader + PrintTable.vBorderHeader);
                // Each row takes its font height plus the top and bottom row border. With a row
                // font of 25 that is 37, so 412 / 37 gives 11 rows.
                int newRows = availableSpace / (int)(table.FontRow.GetHeight(e.Graphics) + PrintTable.vBorderRow + PrintTable.vBorderRow);
                // A fragment of 5 rows or fewer is not placed, and the table moves to the next
                // page.
                if (newRows > 5)
                {
                    printItemList.Add(new PrintItem(this.totalPages, this.cursorLocationY, printDelegate, rowOffset, newRows));
                    rowOffset += newRows;
                    // Only the row heights are taken off. The title and header stay in
                    // calculatedHeight because the next fragment draws them again, so the fit test
                    // on the next page includes them.
                    calculatedHeight -= newRows * ((int)table.FontRow.GetHeight(e.Graphics) + PrintTable.vBorderRow + PrintTable.vBorderRow);
                }
                // A new page is started whether or not a fragment was placed, so a table with too
                // little room is pushed whole onto the next page.
                this.totalPages++;
                this.cursorLocationY = e.MarginBounds.Top + headerHeight;
            }
            // The last fragment uses a row count of 0, which PrintTable.Draw reads as all rows
            // from rowOffset to the end.
            printItemList.Add(new PrintItem(this.totalPages, this.cursorLocationY, printDelegate, rowOffset, 0));
            // The cursor advances by the size of the rows still left in this fragment, not of the
            // whole table.
            this.cursorLocationY += table.CalculateSize(table.Rows.Count - rowOffset, e.Graphics).Height + VerticalPixelGap;
        }

        protected int ConvertToHundrethsInches(float centimetreVal)
        {
            // Converts centimetres to inches and then to hundredths, truncating. For example, 5 cm
            // gives 196.85, which becomes 196.
            return (int)(centimetreVal * 0.39370078f * 100.0f);
        }

        protected virtual bool FitsOnPage(PrintPageEventArgs e, int y, int height)
        {
            // The test is strict, so an item ending exactly on the footer line is treated as not
            // fitting.
            return y + height < e.MarginBounds.Bottom - footerHeight;
        }

        protected virtual int SpaceOnPage(PrintPageEventArgs e, int y)
        {
            // This is negative once y is already past the footer line.
            return e.MarginBounds.Bottom - footerHeight - y;
        }

        /// <summary>
        /// Converts a colour to a greyscale.
        /// </summary>
        /// <param name="color">The original color value</param>
        /// <returns>The GreyScale color value</returns>
        protected Color GreyScaleConverter(Color color)
        {
            // Uses the instance's renderGreyScale flag, so the colour is returned unchanged unless
            // greyscale rendering is on.
            return GreyScaleConverter(color, this.renderGreyScale);
        }

        /// <summary>
        /// Converts a colour to a greyscale.
        /// </summary>
        /// <param name="color">The original color value</param>
        /// <param name="renderGreyScale">A boolean declaring grey scaled</param>
        /// <returns>The GreyScale color value</returns>
        public static Color GreyScaleConverter(Color color, bool renderGreyScale = false)
        {
            if (renderGreyScale)
            {
                // Weighted luminance with the weights 0.30, 0.59 and 0.11, truncated. For example,
                // pure red (255, 0, 0) becomes 76.5, which gives grey 76.
                var m = (int)((color.R * 0.30) + (color.G * 0.59) + (color.B * 0.11));
                // The three-argument FromArgb gives full opacity, so any alpha in the input colour
                // is lost.
                return Color.FromArgb(m, m, m);
            }

            return color;
        }

        #endregion Printing
    }





    /// <summary>
    /// Contains the information for each printable item in the custom print document
    /// </summary>
    public class PrintItem
    {
        private PrintItemDelegate drawRoutine; 
        
        /// <summary>
        /// Zero-based page index, compared with currPage when pages are drawn.
        /// </summary>
        private uint page;
        
        /// <summary>
        /// Number of table rows to draw; 0 means every row from RowOffset to the end.
        /// </summary>
        private int rowCount;
        
        /// <summary>
        /// Index of the first table row this item draws; 0 for items that are not split.
        /// </summary>
        private int rowOffset;
        
        /// <summary>
        /// Top edge of the item in document units, passed to the draw routine as its y argument.
        /// </summary>
        private int yPos;

        public PrintItem(uint page, int yPos, PrintItemDelegate draw, int rowOffset, int rowCount)
        {
            this.page = page;
            this.yPos = yPos;
            this.drawRoutine = draw;
            this.rowOffset = rowOffset;
            this.rowCount = rowCount;
        }

        public uint Page
        {
            get { return page; }
            set { page = value; }
        }

        public int YPos
        {
            get { return yPos; }
            set { yPos = value; }
        }

        public PrintItemDelegate DrawRoutine
        {
            get { return drawRoutine; }
            set { drawRoutine = value; }
        }

        public int RowOffset
        {
            get { return rowOffset; }
            set { rowOffset = value; }
        }

        public int RowCount
        {
            get { return rowCount; }
            set { rowCount = value; }
        }
    }

    internal class PageImageList : List<Image>
    {

    }

    /// <summary>
    /// A table of columns and rows that can measure itself and draw any contiguous range of its
    /// rows. This lets AddTablePrintItem split it across pages, with the title and header repeated
    /// on each fragment.
    /// </summary>
    public class PrintTable
    {
        /// <summary>
        /// Describes one column: its header text, width, alignments and optional style overrides.
        /// </summary>
        public class Column
        {
            /// <summary>
            /// Color.Transparent marks "no override" for all three colour fields, and Draw falls
            /// back to the table colours in that case.
            /// </summary>
            private Color colFillOveride = Color.Transparent;

            private Color colHeaderFillOverride = Color.Transparent;

            private Color colTextOveride = Color.Transparent;

            /// <summary>
            /// Columns draw a header cell unless told not to; HasHeader is true while any column
            /// keeps this on.
            /// </summary>
            private bool drawHeader = true;

            public Column(int id, string name, int width, StringAlignment alignHeader, StringAlignment alignRow)
            {
                this.ID = id;
                this.Name = name;
                this.Width = width;
                this.AlignHeader = alignHeader;
                this.AlignRow = alignRow;
            }

            public Column(int id, string name, int width, StringAlignment alignHeader, StringAlignment alignRow, bool drawheader)
            {
                this.ID = id;
                this.Name = name;
                this.Width = width;
                this.AlignHeader = alignHeader;
                this.AlignRow = alignRow;
                this.drawHeader = drawheader;
            }

            /// <summary>
            /// The header fill override is not set here and stays Transparent.
            /// </summary>
            public Column(int id, string name, int width, StringAlignment alignHeader, StringAlignment alignRow, bool drawheader, Font font, Color colFill, Color colText)
            {
                this.ID = id;
                this.Name = name;
                this.Width = width;
                this.AlignHeader = alignHeader;
                this.AlignRow = alignRow;
                this.drawHeader = drawheader;
                this.FontOverride = font;
                this.colFillOveride = colFill;
                this.colTextOveride = colText;
            }

            public bool DrawHeader
            {
                get
                {
                    return this.drawHeader;
                }
                set
                {
                    this.drawHeader = value;
                }
            }

            /// <summary>
            /// When null, Draw uses the table's header or row font for this column.
            /// </summary>
            public Font FontOverride { get; set; }

            public Color ColourHeaderFillOverride
            {
                get
                {
                    return this.colHeaderFillOverride;
                }
                set
                {
                    this.colHeaderFillOverride = value;
                }
            }

            public Color ColourFillOveride
            {
                get
                {
                    return this.colFillOveride;
                }
                set
                {
                    this.colFillOveride = value;
                }
            }

            public Color ColourTextOveride
            {
                get
                {
                    return this.colTextOveride;
                }
                set
                {
                    this.colTextOveride = value;
                }
            }

            public int ID { get; set; }

            public string Name { get; set; }

            public int Width { get; set; }

            public StringAlignment AlignHeader { get; set; }

            public StringAlignment AlignRow { get; set; }
        }


        /// <summary>
        /// One table row. Its cells map to columns by position; if it has fewer cells than there
        /// are columns, the trailing columns are left blank.
        /// </summary>
        public class Row
        {
            private readonly List<Cell> cells = new(10);

            /// <summary>
            /// A null params array gives a row with no cells.
            /// </summary>
            public Row(params string[] items)
            {
                if (items != null)
                {
                    foreach (string item in items)
                    {
                        this.cells.Add(new Cell(item));
                    }
                }
            }

            public Row(bool highlight, bool bold, params string[] items)
            {
                this.Highlighted = highlight;
                this.Bold = bold;
                if (items != null)
                {
                    foreach (string item in items)
                    {
                        this.cells.Add(new Cell(item));
                    }
                }
            }

            // Row with only one column - this Row will span the whole table width
            public bool OneColumnRow { get; set; }

            public List<Cell> Cells
            {
                get
                {
                    return this.cells;
                }
            }

            public bool Highlighted { get; set; }

            public bool Bold { get; set; }

            /// <summary>
            /// A greyed-out row draws its text in gray, ahead of any highlight or colour override.
            /// </summary>
            public bool GreyedOut { get; set; }
        }

        /// <summary>
        /// One cell's text and optional overrides. Transparent colours and a null font mean the
        /// column or table value is used.
        /// </summary>
        public class Cell
        {
            public Cell(string text)
            {
                Text = text;
                ColourText = Color.Transparent;
                ColourBackground = Color.Transparent;
                Font = null;
                AutoExpand = false;
                Align = StringAlignment.Near;
                UseColAlignment = true;
            }

            /// Text and colour override
            public Cell(string text, Font font, Color colour)
            {
                Text = text;
                ColourText = colour;
                ColourBackground = Color.Transparent;
                Font = font;
                Align = StringAlignment.Near;
                UseColAlignment = true;
            }

            /// <summary>
            /// When true, the cell's box stretches from its own left edge to the table's total
            /// width.
            /// </summary>
            public bool AutoExpand { get; set; }

            public string Text { get; set; }

            public Font Font { get; set; }

            public Color ColourText { get; set; }

            public Color ColourBackground { get; set; }

            public StringAlignment Align { get; set; }

            /// <summary>
            /// When true, Draw uses the column's row alignment and ignores Align.
            /// </summary>
            public bool UseColAlignment { get; set; }
        }





        /// <summary>
        /// Padding applied to each side of header and row cells, counted twice in every height
        /// calculation.
        /// </summary>
        public const int vBorderHeader = 15;
        public const int hBorderHeader = 15;
        public const int vBorderRow = 6;
        public const int hBorderRow = 6;
        private readonly Color colTitleTxt = Color.Black;
        private Color colBorder = Color.LightGray;
        private Color colHeaderBkg = Color.AliceBlue;
        private Color colHeaderTxt = Color.Black;
        private Color colRowBkg = Color.White;
        private Color colRowHighlightBkg = Color.LightYellow;
        private Color colRowHighlightTxt = Color.Black;
        private Color colRowTxt = Color.Black;
        
        /// <summary>
        /// Column order is left-to-right drawing order and also the order in which each row's cells
        /// are matched.
        /// </summary>
        private readonly List<Column> columns = new(10);

        private bool drawBorder = true;

        /// <summary>
        /// fontHeader, fontRow and fontTitle start out null; CalculateSize and Draw read them, so
        /// they must be set before the table is measured or drawn.
        /// </summary>
        private Font fontHeader;

        private Font fontRow;

        private Font fontTitle;
        /// <summary>
        /// A value of 0 means the header height is derived from fontHeader.
        /// </summary>
        private int headerHeightOverride;
        
        private readonly List<Row> rows = new(10);
        
        private bool useFillColours = true;

        public string Title { get; set; }

        public bool DrawBorder
        {
            get
            {
                return this.drawBorder;
            }
            set
            {
                this.drawBorder = value;
            }
        }

        public bool UseFillColours
        {
            get
            {
                return this.useFillColours;
            }
            set
            {
                this.useFillColours = value;
            }
        }

        public Font FontTitle
        {
            get
            {
                return this.fontTitle;
            }
            set
            {
                this.fontTitle = value;
            }
        }

        public Font FontHeader
        {
            get
            {
                return this.fontHeader;
            }
            set
            {
                this.fontHeader = value;
            }
        }

        public Font FontRow
        {
            get
            {
                return this.fontRow;
            }
            set
            {
                this.fontRow = value;
            }
        }

        public Color ColourBorder
        {
            get
            {
                return this.colBorder;
            }
            set
            {
                this.colBorder = value;
            }
        }

        public Color ColourHeaderBackground
        {
            get
            {
                return this.colHeaderBkg;
            }
            set
            {
                this.colHeaderBkg = value;
            }
        }

        public Color ColourRowBackground
        {
            get
            {
                return this.colRowBkg;
            }
            set
            {
                this.colRowBkg = value;
            }
        }

        public Color ColourRowHighlightBackground
        {
            get
            {
                return this.colRowHighlightBkg;
            }
            set
            {
                this.colRowHighlightBkg = value;
            }
        }

        public Color ColourHeaderText
        {
            get
            {
                return this.colHeaderTxt;
            }
            set
            {
                this.colHeaderTxt = value;
            }
        }

        public Color ColourRowText
        {
            get
            {
                return this.colRowTxt;
            }
            set
            {
                this.colRowTxt = value;
            }
        }

        public Color ColourRowHighlightText
        {
            get
            {
                return this.colRowHighlightTxt;
            }
            set
            {
                this.colRowHighlightTxt = value;
            }
        }

        public List<Column> Columns
        {
            get
            {
                return this.columns;
            }
        }

        public List<Row> Rows
        {
            get
            {
                return this.rows;
            }
        }

        /// <summary>
        /// True when at least one column draws its header; a table with no columns has no header.
        /// </summary>
        public bool HasHeader
        {
            get
            {
                foreach (Column col in this.columns)
                {
                    if (col.DrawHeader)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Example: a header font 30 high gives 30 + 15 + 15 = 60, unless SetHeaderHeight set a
        /// non-zero value.
        /// </summary>
        public int GetHeaderHeight(Graphics g)
        {
            if (this.headerHeightOverride == 0)
                return (int)this.fontHeader.GetHeight(g) + vBorderHeader + vBorderHeader; // Header borders
            return this.headerHeightOverride;
        }

        public void SetHeaderHeight(int value)
        {
            this.headerHeightOverride = value;
        }

        public Size CalculateSize(Graphics g)
        {
            return this.CalculateSize(this.rows.Count, g);
        }

        /// <summary>
        /// Measures the table as if it had numRows rows. Example: with 10 rows and a row font of
        /// 25, the rows take 10 × 37 = 370, the header adds 60 and a title adds 30, for a total of
        /// 460. The width is the sum of the column widths.
        /// </summary>
        public Size CalculateSize(int numRows, Graphics g)
        {
            Size totalSize;
            totalSize = new Size();
            totalSize.Width = 0;
            foreach (Column col in this.columns)
            {
                totalSize.Width += col.Width;
            }

            totalSize.Height = numRows * ((int)this.fontRow.GetHeight(g) + vBorderRow + vBorderRow); // Row Padding
            if (this.HasHeader)
                totalSize.Height += this.GetHeaderHeight(g);
            // The title's height is only counted when the title is non-empty, matching Draw, which
            // draws it only then.
            if (this.Title != null && this.Title != "")
                totalSize.Height += (int)this.fontTitle.GetHeight(g);

            return totalSize;
        }

        /// <summary>
        /// Draws the title, the header row and the rows from rowOffset onwards (all of them when
        /// rowCount is 0) from location downwards. Each call repeats the title and header, so every
        /// page fragment is labelled.
        /// </summary>
        public void Draw(PrintPageEventArgs e, Point location, int rowOffset, int rowCount)
        {
            var borderPen = new Pen(this.colBorder);
            var titleBrush = new SolidBrush(this.colTitleTxt);
            var headerFillBrush = new SolidBrush(this.colHeaderBkg);
            var headerTextBrush = new SolidBrush(this.colHeaderTxt);
            var rowFillBrush = new SolidBrush(this.colRowBkg);
            var rowTextBrush = new SolidBrush(this.colRowTxt);
            var rowHighlightFillBrush = new SolidBrush(this.colRowHighlightBkg);
            var rowHighlightTextBrush = new SolidBrush(this.colRowHighlightTxt);
            var drawArea = default(Rectangle);
            drawArea.X = location.X;
            drawArea.Y = location.Y;
            // The starting height is the header height; every row later sets its own height.
            drawArea.Height = this.GetHeaderHeight(e.Graphics);
            if (this.Title != null && this.Title != "")
            {
                // The title is placed at the left margin, not at location.X.
                e.Graphics.DrawString(this.Title, this.fontTitle, titleBrush, new Point(e.MarginBounds.Left, drawArea.Y));
                drawArea.Y += (int)this.fontTitle.GetHeight(e.Graphics);
            }

            if (this.HasHeader)
            {
                foreach (PrintTable.Column col in this.columns)
                {
                    // The width is set even when a column's header is skipped, so X still moves
                    // past that column.
                    drawArea.Width = col.Width;
                    if (col.DrawHeader)
                    {
                        if (this.useFillColours)
                        {
                            if (col.ColourHeaderFillOverride != Color.Transparent)
                            {
                                e.Graphics.FillRectangle(new SolidBrush(col.ColourHeaderFillOverride), drawArea);
                            }
                            else
                            {
                                e.Graphics.FillRectangle(headerFillBrush, drawArea);
                            }
                        }

                        if (this.drawBorder)
                            e.Graphics.DrawRectangle(borderPen, drawArea);
                        // The header text is inset by hBorderHeader on the left only and is
                        // centred vertically in the cell.
                        var cellText = new Rectangle(drawArea.X + hBorderHeader, drawArea.Y, drawArea.Width - hBorderHeader, drawArea.Height);
                        var cellAlignment = new StringFormat();
                        cellAlignment.LineAlignment = StringAlignment.Center;
                        cellAlignment.Alignment = col.AlignHeader;
                        e.Graphics.DrawString(col.Name, col.FontOverride != null ? col.FontOverride : this.fontHeader, headerTextBrush, cellText, cellAlignment);
                    }

                    drawArea.X += drawArea.Width;
                }

                drawArea.Y += drawArea.Height;
            }

            // Counts rows from the start of the table, so rowOffset and rowCount select a slice.
            // Example: offset 11 with count 0 draws row 11 through the last row.
            int counter = 0;
            int minHeight = (int)this.fontRow.GetHeight(e.Graphics);
            foreach (Row row in this.rows)
            {
                if (counter >= rowOffset)
                {
                    if (counter < rowCount + rowOffset || rowCount == 0)
                    {
                        int c = 0;
                        drawArea.X = location.X;
                        // Every row has the same fixed height, a single line of the row font plus
                        // padding, so longer text does not make the row taller.
                        drawArea.Height = minHeight + vBorderRow + vBorderRow; // Row Padding
                        foreach (Column col in this.columns)
                        {
                            // Columns with no matching cell draw nothing but still advance X.
                            if (c < row.Cells.Count)
                            {
                                var cell = row.Cells[c];
                                if (row.OneColumnRow)
                                {
                                    // A one-column row uses the full table width; the loop breaks
                                    // after its first cell.
                                    drawArea.Width = this.CalculateSize(e.Graphics).Width;
                                }
                                else if (cell.AutoExpand)
                                {
                                    // An auto-expanding cell takes the table width minus the width
                                    // of the columns before it.
                                    drawArea.Width = this.CalculateSize(e.Graphics).Width - (drawArea.X - location.X);
                                }
                                else
                                {
                                    drawArea.Width = col.Width;
                                }

                                // Fill priority: highlighted row, then the cell background, then
                                // the column fill, then the default row fill.
                                if (this.useFillColours)
                                {
                                    if (row.Highlighted)
                                    {
                                        e.Graphics.FillRectangle(rowHighlightFillBrush, drawArea);
                                    }
                                    else if (cell.ColourBackground != Color.Transparent)
                                    {
                                        e.Graphics.FillRectangle(new SolidBrush(cell.ColourBackground), drawArea);
                                    }
                                    else if (col.ColourFillOveride != Color.Transparent)
                                    {
                                        e.Graphics.FillRectangle(new SolidBrush(col.ColourFillOveride), drawArea);
                                    }
                                    else
                                    {
                                        e.Graphics.FillRectangle(rowFillBrush, drawArea);
                                    }
                                }

                                if (this.drawBorder)
                                    e.Graphics.DrawRectangle(borderPen, drawArea);
                                
                                var cellText = new Rectangle(drawArea.Left, drawArea.Top, drawArea.Width, drawArea.Height);
                                // The text box is inset by the row padding on every side.
                                cellText.Inflate(-hBorderRow, -vBorderRow);
                                // When a row has fewer cells than columns, its last cell's text
                                // may run on to the right margin instead of being clipped at its
                                // column edge.
                                if (c == row.Cells.Count - 1 && row.Cells.Count < this.Columns.Count && !row.OneColumnRow)
                                {
                                    cellText.Width = e.MarginBounds.Right - cellText.Left;
                                }

                                var cellAlignment = new StringFormat();
                                cellAlignment.LineAlignment = StringAlignment.Center;
                                if (cell.UseColAlignment)
                                {
                                    // The row alignment of the column is used here.
                                    cellAlignment.Alignment = col.AlignRow;
                                }
                                else
                                {
                                    cellAlignment.Alignment = cell.Align;
                                }

                                // Font priority: the cell font, then the column override, then the
                                // table row font. Bold rows derive a bold copy of whichever font
                                // was chosen.
                                Font font = cell.Font != null ? cell.Font : col.FontOverride !=null ? col.FontOverride : this.fontRow;
                                if (row.Bold)
                                {
                                    font = new Font(font.FontFamily, font.Size, FontStyle.Bold);
                                }

                                Brush cellBrush;

                                // Text colour priority: greyed out, then highlighted, then the
                                // cell colour, then the column colour, then the default row text
                                // colour.
                                if (row.GreyedOut)
                                {
                                    cellBrush = new SolidBrush(Color.Gray);
                                }
                                else
                                {
                                    if (!row.Highlighted)
                                    {
                                        if (cell.ColourText != Color.Transparent)
                                        {
                                            cellBrush = new SolidBrush(cell.ColourText);
                                        }
                                        else
                                        {
                                            if (col.ColourTextOveride != Color.Transparent)
                                            {
                                                cellBrush = new SolidBrush(col.ColourTextOveride);
                                            }
                                            else
                                            {
                                                cellBrush = rowTextBrush;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        cellBrush = rowHighlightTextBrush;
                                    }
                                }


                                e.Graphics.DrawString(row.Cells[c].Text, font, cellBrush, cellText, cellAlignment);
                            }
                            // X advances by the width just used, so an auto-expanded or full-width
                            // cell pushes any later columns beyond the table's width.
                            drawArea.X += drawArea.Width;
                            c++;

                            if (row.OneColumnRow) break;
                        }
                        // The next row starts directly below this one, with no gap.
                        drawArea.Y += drawArea.Height;
                    }
                }
                counter++;
            }
        }
    }
}
