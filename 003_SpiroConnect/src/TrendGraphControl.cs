/*
 * Draws a time-trend graph of examination results on a LiveGraphControl, with the X axis counted
 * in minutes from the day number DateCalc.CalcJulianPeriod returns. SetXRange turns two DateTimes
 * into currentZoom, GetSpread widens it by 1% on each side, and GetTrendScale picks tick and label
 * spacing from trendScaleX; OnPaint then reapplies that scale through SetTrendScale before the
 * base class draws. A left drag highlights a band with reversible fills, and ZoomIn narrows
 * currentZoom to it after pushing the old range on zoomFactors, which a right click pops. Hovering
 * over a node puts that test's FVC, FEV1, FEV1/FVC, PEF and stage into TrendMessage, and
 * double-clicking raises NodeSelected with the node's object. DrawWaves records the selected
 * exam's stage in SelectedMaxStage and ShowBase, which DrawLegend reads for its stage rows.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LorveTor.WindowsForms.Graphs;
using System.Drawing.Drawing2D;
using SpiroConnect.Common.Settings;
using System.Drawing.Text;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using LorveTor.Business.Spirometry;
using LorveTor.WindowsForms;
using LorveTor.Business;

#endregion

namespace SpiroConnect
{
    #region Public Classes
    /// <summary>
    /// The X range is held as minutes in currentZoom and spread, and every paint reapplies
    /// trendScale to the axes, so a change to currentZoom shows only once Invalidate causes a
    /// repaint.
    /// </summary>
    public class TrendGraphControl :
               LiveGraphControl
    {
        #region Public Methods
        /// <summary>
        /// Y mark and tick spacing that SetTrendScale passes to SetMarks, SetTicks and GridY;
        /// SetYTicks replaces it and the new value takes effect on the next paint.
        /// </summary>
        int ticksY = 1;    // y ticks 

        /// <summary>
        /// Read only by the hover handler, where DisplaySettings.FlowUnits decides how PEF is
        /// formatted.
        /// </summary>
        readonly SpiroConnectSettings settings;

        /// <summary>
        /// Supplies every localized string shown by this control; the constructor assigns it before
        /// calling SetInitialDisplay, which already calls GetString.
        /// </summary>
        private readonly IResourceProvider rp;
        /// <summary>
        /// Text drawn centred in red (grey when RenderGreyScale) over the whole client area; null
        /// draws nothing, and SetInitialDisplay sets it to the PleaseWait string.
        /// </summary>
        public string WarningMessage
        {
            get { return warningMessage; }
            set { warningMessage = value; }
        }

        /// <summary>
        /// Hover summary drawn centred in black with resultsFont by DrawWarning; null skips it,
        /// while the hover handler clears it to an empty string rather than to null.
        /// </summary>
        public string TrendMessage
        {
            get { return trendMessage; }
            set { trendMessage = value; }
        }

        /// <summary>
        /// Earlier zoom ranges, pushed by ZoomIn and popped by ZoomOut; 10 is only the starting
        /// capacity, so zoom depth has no limit, and SetXRange does not clear the stack.
        /// </summary>
        Stack<ZoomFactor> zoomFactors = new Stack<ZoomFactor>(10);

        /// <summary>
        /// Used only for TrendMessage, so hover text is larger and bolder than the warning, which
        /// uses the control Font.
        /// </summary>
        Font resultsFont = new Font("Calibri", 14f, FontStyle.Bold, GraphicsUnit.Pixel);

        /// <summary>
        /// Symbol size in the graph's logical units: symbols and hit boxes are 80 wide and 160
        /// tall, placed at (X - 40, Y - 80) so the point sits at their centre.
        /// </summary>
        const int nodeWidth = 80, nodeHeight = 160;
        /// <summary>
        /// Whether the legend's Base row may show; DrawWaves sets it false at the start of each
        /// pass and true only when a stage 0 point of the selected exam is drawn.
        /// </summary>
        bool ShowBase = true;

        /// <summary>
        /// Time in minutes
        /// </summary>
        struct TrendScale
        {
            /// <summary>
            /// Limit is the smallest spread in minutes that selects this scale; Tick is the X grid
            /// spacing and Label the spacing of X axis marks, both in minutes.
            /// </summary>
            ulong limit, tick, label;

            public ulong Limit { get { return limit; } }
            public ulong Tick { get { return tick; } }
            public ulong Label { get { return label; } }

            public TrendScale(
                ulong limit /* maximum time limit (inclusive) */,
                ulong tick,
                ulong label)
            {
                this.limit = limit;
                this.tick = tick;
                this.label = label;
            }
        }
        /// <summary>
        /// Ordered from largest Limit to smallest, which GetTrendScale relies on to return the
        /// coarsest scale the spread reaches; the last entry has Limit 0, so every spread matches
        /// some entry.
        /// </summary>
        TrendScale[] trendScaleX =
                      {
                            new TrendScale(10512000, 2628000, 5256000), // 20 years - year
                            new TrendScale(5256000, 525600, 1576800), // 10 years - year
                            new TrendScale(3153600, 525600, 1051200), // 6 years - year
                            new TrendScale(1576800, 74880, 524160), // 3 years - 2 months
                            new TrendScale(1025280, 43200, 129600), // 1 year 11 months - 1 month
                            new TrendScale(525600, 43200, 129600), // 1 year - 1 month
                            new TrendScale(345600, 10080, 80640), // 8 months - 1 week
                            new TrendScale(259200, 10080, 40320), // 6 months - 1 week
                            new TrendScale(129600, 10080, 40320), // 3 months - 1 week
                            new TrendScale(86400, 1440, 20160), // 2 months - 1 day
                            new TrendScale(43200, 1440, 10080), // 1 month - 1 day
                            new TrendScale(20160, 1440, 7200), // 2 weeks - 1 day
                            new TrendScale(10080, 1440, 2880), // 1 week - 1 day
                            new TrendScale(5760, 720, 1440), // 4 days - 12 hours
                            new TrendScale(2880, 180, 720), // 2 days - 3 hour
                            new TrendScale(1440, 60, 180), // 1 day - 1 hour
                            new TrendScale(720, 30, 180),
                            new TrendScale(360, 30, 180),
                            new TrendScale(180, 15, 60),
                            new TrendScale(60, 5, 20),
                            new TrendScale(30, 1, 5),
                            new TrendScale(10, 1, 2),
                            new TrendScale(0, 1, 1),
                      };

        /// <summary>
        /// Scale chosen for the current spread; SetTrendScale applies its Label to the X marks and
        /// its Tick to GridX.
        /// </summary>
        TrendScale trendScale;

        /// <summary>
        /// One X range as first and last minute on the Minutes scale; being a struct, it is copied
        /// when pushed on zoomFactors, so later edits to currentZoom leave the saved entries
        /// unchanged.
        /// </summary>
        struct ZoomFactor
        {
            private double firstMinute, lastMinute;

            public double FirstMinute
            {
                get { return firstMinute; }
                set { firstMinute = value; }
            }

            public double LastMinute
            {
                get { return lastMinute; }
                set { lastMinute = value; }
            }

            public ZoomFactor(ulong first, ulong last)
            {
                firstMinute = first;
                lastMinute = last;
            }
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Name = "TrendGraph";
            this.Size = new System.Drawing.Size(470, 455);

            this.ResumeLayout(false);

        }
        #endregion
        #endregion

        #region Public Events
        /// <summary>
        /// Carries the TrendPoint.Node object of the double-clicked point, typed as whatever the
        /// code that built the waveforms stored there.
        /// </summary>
        public class NodeSelectedEventArgs : EventArgs
        {
            private object node;

            public object Node
            {
                get { return node; }
            }

            public NodeSelectedEventArgs(object node)
            {
                this.node = node;
            }
        }
        public delegate void NodeSelectedEventHandler(Object sender, NodeSelectedEventArgs e);
        /// <summary>
        /// Raised through OnNodeSelected when a double click lands in a node's hit box; only the
        /// first hit in waveform and point order is reported.
        /// </summary>
        public event NodeSelectedEventHandler NodeSelected;
        #endregion

        #region Private Methods
        /// <summary>
        /// Replaces AxisX with a time axis and sets margins and fonts before SetInitialDisplay sets
        /// the first range. SetInitialDisplay is virtual, so an override in a subclass runs here,
        /// before that subclass's own constructor body.
        /// </summary>
        public TrendGraphControl(SpiroConnectSettings settings, IResourceProvider rp)
        {
            this.settings = settings;
            this.rp = rp;

            AxisX = new LorveTor.WindowsForms.Graphs.AxisTime();
            // Margins are in the base graph's logical units; ZoomIn converts AxisX.Margin to
            // pixels to find where the plot begins.
            AxisX.Margin = 1000;
            AxisX.MarksFont = new Font("Tahoma", 6f, FontStyle.Regular);
            AxisX.TitleFont = new Font("Tahoma", 7f, FontStyle.Regular);
            AxisX.ResizeFonts = true;
            AxisY.Margin = 1600;
            AxisY.MarksFont = new Font("Tahoma", 8f, FontStyle.Regular);
            AxisY.TitleFont = new Font("Tahoma", 7.5f, FontStyle.Regular);
            AxisY.ResizeFonts = true;

            SetInitialDisplay();
        }

        /// <summary>
        /// Day number from DateCalc.CalcJulianPeriod for the date's year and day of year; the time
        /// of day is ignored here and added by Minutes.
        /// </summary>
        public ulong Days(DateTime date)
        {
            return (ulong)DateCalc.CalcJulianPeriod(date.Year, date.DayOfYear);
        }

        /// <summary>
        /// X axis value: (days * 24 + hour) * 60 + minute, so seconds are dropped and two times
        /// within the same minute give equal values. For example, day number D at 14:30 gives D *
        /// 1440 + 870.
        /// </summary>
        public ulong Minutes(DateTime date)
        {
            return ((Days(date) * 24 + (ulong)date.Hour) * 60 + (ulong)date.Minute)*1;
        }

        /// <summary>
        /// When set while WeArePrinting is also set, DrawGraph adds dashed lines at +1.645 and
        /// -1.645 on the Y axis.
        /// </summary>
        public bool zScoreSelected = false;
        /// <summary>
        /// Shows the week ending today with Y from 0 to 12, removes all waveforms and sets
        /// PleaseWait as the warning, which stays drawn until warningMessage is set to null.
        /// </summary>
        public virtual void SetInitialDisplay()
        {
            DateTime dtoday = DateTime.Today;
            DateTime firstVisir = dtoday.AddDays(-7.0);

            // Avoid SetTrendScale() exception
            SetXRange(firstVisir, dtoday);
            SetYRange(0, 12);
            Waveforms.Clear();
            warningMessage = rp.GetString("PleaseWait");
        }

        /// <summary>
        /// Spans from firstPrintDate to now; DateTime.Now keeps the current hour and minute, so
        /// tests earlier today fall inside the range.
        /// </summary>
        public virtual void SetToFullDateRange()
        {
            DateTime todaysDate = DateTime.Now;
            // A firstPrintDate left at its default value has year 1 and passes this check, so the
            // range falls back to the last seven days.
            if (firstPrintDate.Year < 2010)
                firstPrintDate = todaysDate.AddDays(-7.0);
            SetXRange(firstPrintDate, todaysDate);

            Invalidate();
        }

        /// <summary>
        /// Sets currentZoom from two times, widens it through GetSpread and reapplies the scale.
        /// Equal times become a 10-minute window around them and a reversed pair throws
        /// ArgumentException; times that differ only in seconds map to the same minute, give a
        /// spread of 0 and also throw.
        /// </summary>
        public virtual void SetXRange(DateTime time1, DateTime time2)
        {
            if (time1 < time2)
            {
                currentZoom.FirstMinute = Minutes(time1);
                currentZoom.LastMinute = Minutes(time2);

                // For a 7-day range the difference is 10080 minutes, the margin is 100 on each
                // side and spread is 10280, so GetTrendScale picks the 1-week entry: a grid line
                // every 1440 minutes and a label every 2880.
                spread = GetSpread();
                if (spread > 0)
                {
                    trendScale = GetTrendScale(spread);
                    SetTrendScale();
                }
                else
                {
                    throw new ArgumentException();
                }
            }
            else if (time1 == time2)
            {
                // The 10-minute window gets a margin of 0 after integer division, so spread is 10
                // and the entry with Limit 10 (tick 1, label 2) is chosen.
                currentZoom.FirstMinute = Minutes(time1.AddMinutes(-5));
                currentZoom.LastMinute = Minutes(time2.AddMinutes(5));

                spread = GetSpread();
                if (spread > 0)
                {
                    trendScale = GetTrendScale(spread);
                    SetTrendScale();
                }
                else
                {
                    throw new ArgumentException();
                }
            }
            else
            {
                time1 = time2;
                time2 = DateTime.Now;
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// Takes effect at the next SetTrendScale, which OnPaint runs on every paint.
        /// </summary>
        public virtual void SetYTicks(int ticks)
        {
            ticksY = ticks;
        }

        /// <summary>
        /// Width of the visible X range in minutes, margins included when set by SetXRange; ZoomIn
        /// scales mouse offsets by it, and a value of 1 or less disables zooming.
        /// </summary>
        ulong spread = 0;
        /// <summary>
        /// Read by SetTrendScale on every paint, so writing it and calling Invalidate is enough to
        /// move the view.
        /// </summary>
        ZoomFactor currentZoom;

        /// <summary>
        /// Pixel positions where the drag started and last reached; a start at (0, 0) makes ZoomIn
        /// refuse to zoom.
        /// </summary>
        Point firstMousePoint;
        Point lastMousePoint;
        /// <summary>
        /// True from a left press inside the plot area until the next button release; it decides
        /// whether OnMouseMove extends the highlight or looks up the node under the cursor.
        /// </summary>
        bool mouseValid = false;
        string warningMessage;
        string trendMessage;

        //************************************
        // Method:    GetSpread
        // FullName:  TrendGraphControl::GetSpread
        // Access:    private 
        // Returns:   ulong - Minutes difference between first and last zoom times
        // Qualifier: 
        //************************************
        ulong GetSpread()
        {
            // Widens currentZoom in place by 1% of its width on each side, so it must run once per
            // new range, since a second call would widen again. The start is lowered only when it
            // exceeds the margin, which keeps it from going below zero, but the returned spread
            // counts both margins either way. Example: 1000 to 3000 gives a margin of 20, a range
            // of 980 to 3020 and a spread of 2040.
            ulong difference = (ulong)(currentZoom.LastMinute - currentZoom.FirstMinute);
            //Add 1% as a margin
            ulong half = difference / 100;
            if (currentZoom.FirstMinute > half)
                currentZoom.FirstMinute -= half;
            currentZoom.LastMinute += half;
            return difference + half + half;
        }
        //*************************************
        // Method:    GetTrendScale
        // FullName:  TrendGraphControl::GetTrendScale
        // Access:    private 
        // Returns:   TrendScale
        // Qualifier:
        // Parameter: ulong spread
        //************************************
        TrendScale GetTrendScale(ulong spread)
        {
            // Scans from coarsest to finest and returns the first entry whose Limit does not
            // exceed spread. Example: a spread of 50 passes over Limit 60 and stops at Limit 30,
            // giving a grid line every minute and a label every 5.
            foreach (TrendScale trendScale in trendScaleX)
            {
                if (trendScale.Limit <= spread)
                {
                    return trendScale;
                }
            }
            return trendScaleX[0];
        }
        //************************************
        // Function:    SetTrendScale
        // FullName:  SpiroConnect.TrendGraphControl.SetTrendScale
        // Access:    public 
        // Returns:   void
        // Qualifier: Sets the graph axis scales based on the given zoom range
        //************************************
        public void SetTrendScale()
        {
            // Runs on every paint. The range is sent to the axis only when first and last differ,
            // and equal values set the InsufficientExamsForTrend warning instead; any exception
            // from the two-double SetXRange is dropped, so marks and grid are still set from
            // trendScale.
            try
            {
                if(currentZoom.FirstMinute == currentZoom.LastMinute)
                    warningMessage = rp.GetString("InsufficientExamsForTrend");
                else
                    SetXRange(currentZoom.FirstMinute, currentZoom.LastMinute);
            }
            catch(Exception) {  }
            // X marks are placed every trendScale.Label minutes and the X grid every
            // trendScale.Tick, which is the finer spacing; Y uses ticksY for both.
            SetMarks((double)trendScale.Label, ticksY);
            SetTicks((double)trendScale.Label, ticksY);
            GridX = (double)trendScale.Tick;
            GridY = ticksY;
        }

        /// <summary>
        /// Maps the dragged pixel span onto currentZoom: initialPos is the axis margin in pixels,
        /// and clientRight becomes the plot width once both margins are taken off. Example:
        /// clientRight 1000, initialPos 100, plot width 800, spread 10000, drag from 300 to 500:
        /// the start moves 200 / 800 * 10000 = 2500 minutes right and the end (1 - 400 / 800) *
        /// 10000 = 5000 minutes left.
        /// </summary>
        protected virtual bool ZoomIn()
        {
            if (spread > 1)
            {
                double clientRight = (double)ClientRectangle.Right;
                double initialPos = clientRight / (Axis.MaximumDimension / AxisX.Margin);
                //Remove before and after change to client
                clientRight -= initialPos + initialPos;

                if (firstMousePoint.X != 0 || firstMousePoint.Y != 0)
                {
                    int left, right;
                    // Orders the ends so a drag to the left zooms the same way as a drag to the
                    // right.
                    if (lastMousePoint.X > firstMousePoint.X)
                    {
                        left = firstMousePoint.X;
                        right = lastMousePoint.X;
                    }
                    else
                    {
                        left = lastMousePoint.X;
                        right = firstMousePoint.X;
                    }
                    // Saved before the change so that ZoomOut can return to exactly this range.
                    zoomFactors.Push(currentZoom);
                    currentZoom.FirstMinute += (ulong)(((double)(left - initialPos)) / clientRight * spread);
                    currentZoom.LastMinute -= (ulong)((1.0 - (double)(right - initialPos) / clientRight) * spread);
                    // Unlike SetXRange, no 1% margin is added here; the next paint applies the new
                    // trendScale through SetTrendScale.
                    spread = (ulong)(currentZoom.LastMinute - currentZoom.FirstMinute);
                    trendScale = GetTrendScale(spread);
                    Invalidate();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Restores the range saved by the latest ZoomIn; with an empty stack a right click does
        /// nothing.
        /// </summary>
        protected virtual void ZoomOut()
        {
            if (zoomFactors.Count > 0)
            {
                currentZoom = zoomFactors.Pop();
                spread = (ulong)(currentZoom.LastMinute - currentZoom.FirstMinute);
                trendScale = GetTrendScale(spread);
                Invalidate();
            }
        }


        /// <summary>
        /// While set, the selected-exam highlight and the legend's stage rows are hidden and
        /// DrawGraph may add the z-score lines.
        /// </summary>
        public bool WeArePrinting = false;
        /// <summary>
        /// Compared with Test.ExaminationId in DrawWaves to decide which points get the vertical
        /// highlight line.
        /// </summary>
        public uint SelectedExamId = 0;
        public DateTime SelectedExamTime;
        /// <summary>
        /// One more than the stage of the last highlighted point drawn (1, 2 or 3); DrawLegend
        /// shows a stage row only when this exceeds the row index, and DrawWaves never resets it.
        /// </summary>
        int SelectedMaxStage = 0;
        /// <summary>
        /// Draws the warning text in grey instead of red.
        /// </summary>
        public bool RenderGreyScale = false;
        /// <summary>
        /// Applies the scale for currentZoom before the base paint so marks and grid match the
        /// range, then draws the warning and hover text over the finished graph.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            SetTrendScale();
            base.OnPaint(e);
            DrawWarning(e.Graphics, ClientRectangle);
        }
        public override void DrawGraph(Graphics graphics)
        {
            base.DrawGraph(graphics);
            if (WeArePrinting && zScoreSelected)
                DrawPrintLowerLimitLines(graphics);
        }
        /// <summary>
        /// Draws dashed horizontal lines across the plot at Y values +1.645 and -1.645, converted
        /// to logical units by AxisY.
        /// </summary>
        public void DrawPrintLowerLimitLines(Graphics graphics)
        {
            using (Pen zScoreLinePen = new Pen(Color.Black, 50f))
            {
                zScoreLinePen.DashStyle = DashStyle.Dash;
                graphics.DrawLine(zScoreLinePen, GraphRectangle.Left, AxisY.ScaledValueToLogicalValue(+1.645f), GraphRectangle.Right, AxisY.ScaledValueToLogicalValue(+1.645f));
                graphics.DrawLine(zScoreLinePen, GraphRectangle.Left, AxisY.ScaledValueToLogicalValue(-1.645f), GraphRectangle.Right, AxisY.ScaledValueToLogicalValue(-1.645f));
            }
        }
    
        /// <summary>
        /// Draws both overlays centred in the same rectangle, so when both are set they overlap;
        /// each is skipped only when it is null.
        /// </summary>
        public virtual void DrawWarning(Graphics graphics, Rectangle rect)
        {
            if (warningMessage != null)
            {
                graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                StringFormat sf = new StringFormat();
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;

                if (RenderGreyScale)
                {
                    graphics.DrawString(warningMessage, Font, Brushes.Gray, rect, sf);
                }
                else
                {
                    graphics.DrawString(warningMessage, Font, Brushes.Red, rect, sf);
                }
            }
            if (trendMessage != null)
            {
                graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                StringFormat sf = new StringFormat();
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;

                Rectangle resRect = rect;
                resRect.Height = resRect.Height;
                graphics.DrawString(trendMessage, resultsFont, Brushes.Black, resRect, sf);
            }
        }

        /// <summary>
        /// Lays out one row per waveform at x = 8500, the first at y = 10000 - 320 and each later
        /// row 320 less, drawing a line in the waveform's pen from x + 40 to x + 360 and then its
        /// Text at x + 440. Example: the second waveform's row is at y = 9360 with its line at
        /// 9440. When not printing, three stage rows follow.
        /// </summary>
        public override void DrawLegend(Graphics graphics)
        {
            int eNum = 0;
            int i = 320;

            int x = 8500;

            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            using (Font legendFont = new Font("Tahoma", 7f, FontStyle.Regular))
            {
                foreach (TrendWaveform waveform in Waveforms)
                {
                    x = 8500;
                    //elipse for display caption
                    RectangleF rectSymbol = new RectangleF(x, (10000 - i), nodeWidth, nodeHeight); // rect for not print
                    rectSymbol = new RectangleF(x + 320, (10000 - i), nodeWidth, nodeHeight); // rect for print

                    using (Pen pen = new Pen(waveform.Colour, waveform.Thickness))
                    {
                        pen.DashStyle = waveform.DashStyle;
                        graphics.DrawLine(pen, new Point(x + nodeWidth / 2, (10000 - i) + nodeWidth), new Point((int)(x + nodeWidth * 4.5), (10000 - i) + nodeWidth));
                    }

                    // These alignments remain set on AxisX.StringFormat after the legend is drawn.
                    AxisX.StringFormat.Alignment = StringAlignment.Near;
                    AxisX.StringFormat.LineAlignment = StringAlignment.Center;

                    RectangleF textRect = new RectangleF(x + nodeWidth * 5.5F, (10000 - i + nodeWidth), (10000 - x), AxisY.PixelToWorld((int)legendFont.Height));
                    AxisX.DrawLabel(graphics, waveform.Text, legendFont, waveform.Colour, (int)textRect.X, (int)textRect.Y, 1, 0);

                    i += 320;

                    eNum++;
                }
                int iNumberOfRows = 3; // row0 = Base; row1 = PostBd1; row2 = PostBd2
                Color testColour = Color.Black;
                string stageLabel = "";
                // Stage rows read SelectedMaxStage and ShowBase as left by the most recent
                // DrawWaves; a row whose stage is absent gets an empty label but still takes its
                // 320 units.
                if (!WeArePrinting)
                {
                    for (uint iRow = 0; iRow < iNumberOfRows; iRow++)
                    {
                        x = 8500;
                        //elipse for display caption
                        RectangleF rectSymbol = new RectangleF(x, (10000 - i), nodeWidth, nodeHeight); // rect for not print
                        rectSymbol = new RectangleF(x + 320, (10000 - i), nodeWidth, nodeHeight); // rect for print
                        // Example: if only a stage 1 point of the selected exam was highlighted,
                        // SelectedMaxStage is 2 and ShowBase false, so row 0 is blank, row 1 shows
                        // PostBd1 in red and row 2 is blank.
                        if (iRow == 0 && SelectedMaxStage > 0 && ShowBase)
                        {
                            testColour = Color.Black;
                            stageLabel = "|   " + rp.GetString("Base");
                        }
                        else
                            if (iRow == 1 && SelectedMaxStage > 1)
                            {
                                testColour = Color.Red;
                                stageLabel = "|   " + rp.GetString("PostBd") + "1";
                            }
                            else
                                if (iRow == 2 && SelectedMaxStage > 2)
                                {
                                    testColour = Color.Orange;
                                    stageLabel = "|   " + rp.GetString("PostBd") + "2";
                                }
                                else
                                {
                                    stageLabel = "";
                                }
                        AxisX.StringFormat.Alignment = StringAlignment.Near;
                        AxisX.StringFormat.LineAlignment = StringAlignment.Center;

                        RectangleF textRect = new RectangleF(x + nodeWidth * 5.5F, (10000 - i + nodeWidth), (10000 - x), AxisY.PixelToWorld((int)legendFont.Height));
                        AxisX.DrawLabel(graphics, stageLabel, legendFont, testColour, (int)textRect.X, (int)textRect.Y, 1, 0);
                        i += 320;

                        eNum++;
                    }
                }
            }
        }
        /// <summary>
        /// Draws waveform
        /// </summary>
        /// <param name="graphics"></param>
        public override void DrawWaves(Graphics graphics)
        {
            // Each waveform's points are drawn as symbols joined by straight segments in list
            // order, clipped to the plot; the saved smoothing mode is restored at the end.
            SmoothingMode oldSmoothingMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            graphics.SetClip(GraphRectangle);
            // Cleared each pass so the Base legend row appears only if a stage 0 point of the
            // selected exam is drawn in this pass.
            ShowBase = false;
            if (Waveforms.Count > 0)
            {
                using (Pen pen = new Pen(Color.Black))
                {
                    // Trend Curves
                    foreach (TrendWaveform waveform in Waveforms)
                    {
                        if (waveform.Points.Count > 0)
                        {
                            Point[] points;
                            // (-1000, -1000) marks that no point has been drawn yet, so the first
                            // point gets no connecting segment.
                            Point lastPoint = new Point(-1000, -1000);
                            points = new Point[waveform.Points.Count];
                            for (int i = 0; i < waveform.Points.Count; i++)
                            {
                                points[i].X = AxisX.ScaledValueToLogicalValue(waveform.Points[i].X);
                                points[i].Y = AxisY.ScaledValueToLogicalValue(waveform.Points[i].Y);

                                // Each Node is read as a Test here for its ExaminationId and
                                // Stage.
                                Test examTest = (waveform.Points[i].Node as Test);
                                
                                // Points of the selected exam also get a full-height vertical line
                                // in the stage colour at four times the waveform thickness, unless
                                // printing.
                                if (SelectedExamId == examTest.ExaminationId && !WeArePrinting)
                                {
                                    float pointX = points[i].X - nodeWidth / 2;
                                    float pointY = points[i].Y - nodeWidth;
                                    RectangleF rectSymbol = new RectangleF(pointX, pointY, nodeWidth, nodeHeight);
                                    DrawSymbol(graphics, rectSymbol, waveform, false);

                                    // Stage 0 draws black and sets SelectedMaxStage to 1, stage 1
                                    // red and 2, any other stage orange and 3.
                                    if (examTest.Stage == 0)
                                    {
                                        pen.Color = Color.Black;
                                        SelectedMaxStage = 1;
                                        ShowBase = true;
                                    }
                                    else if (examTest.Stage == 1)
                                    {
                                        pen.Color = Color.Red;
                                        SelectedMaxStage = 2;
                                    }
                                    else
                                    {
                                        pen.Color = Color.Orange;
                                        SelectedMaxStage = 3;
                                    }
                                    pen.Width = waveform.Thickness * 4;
                                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                                    graphics.DrawLine(pen, points[i].X, (int)GraphRectangle.Top, points[i].X, (int)GraphRectangle.Bottom);
                                }
                                else
                                {
                                    float pointX = points[i].X - nodeWidth / 2;
                                    float pointY = points[i].Y - nodeWidth;
                                    RectangleF rectSymbol = new RectangleF(pointX, pointY, nodeWidth, nodeHeight);
                                    DrawSymbol(graphics, rectSymbol, waveform, false);
                                }

                                // Resets the shared pen to the waveform's style, since the
                                // highlight branch changed its colour, width and dash style.
                                pen.Color = waveform.Colour;
                                pen.Width = waveform.Thickness;
                                pen.DashStyle = waveform.DashStyle;

                                if (lastPoint.X != -1000)
                                    graphics.DrawLine(pen, lastPoint, points[i]);

                                lastPoint.X = points[i].X;
                                lastPoint.Y = points[i].Y;
                            }
                        }
                    }
                }
            }
            graphics.ResetClip();
            graphics.SmoothingMode = oldSmoothingMode;
        }

        /// <summary>
        /// Draws one symbol filling rectSymbol in the waveform colour, outlined or filled according
        /// to NodeStyle; None draws nothing and an unlisted value falls back to a filled rectangle.
        /// upSideDown picks pointsUpTriangle, whose apex is at rectSymbol.Y, over
        /// pointsDownTriangle, whose apex is at Y + Height; the callers here pass false.
        /// </summary>
        protected virtual void DrawSymbol(Graphics graphics, RectangleF rectSymbol, TrendWaveform waveform, bool upSideDown)
        {
            PointF[] pointsDownTriangle =
			{
				new PointF(rectSymbol.X, rectSymbol.Y),
				new PointF(rectSymbol.X + rectSymbol.Width, rectSymbol.Y),
				new PointF(rectSymbol.X + rectSymbol.Width / 2,rectSymbol.Y + rectSymbol.Height)
			};

            PointF[] pointsUpTriangle =
			{
				new PointF(rectSymbol.X,rectSymbol.Y + rectSymbol.Height),
				new PointF(rectSymbol.X + rectSymbol.Width,rectSymbol.Y + rectSymbol.Height),
				new PointF(rectSymbol.X + rectSymbol.Width / 2 , rectSymbol.Y)
			};


            PointF[] pointsTriangle = upSideDown ? pointsUpTriangle : pointsDownTriangle;

            // Leaves the mode at AntiAlias; DrawWaves restores its saved mode only after all
            // points are drawn.
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            using (Brush brush = new SolidBrush(waveform.Colour))
            {
                using (Pen pen = new Pen(waveform.Colour))
                {
                    switch (waveform.NodeStyle)
                    {
                        case TrendWaveform.NodeStyleEnum.Rectangle:
                            graphics.DrawRectangle(pen, rectSymbol.X, rectSymbol.Y, rectSymbol.Width, rectSymbol.Height);
                            break;

                        case TrendWaveform.NodeStyleEnum.RectangleFilled:
                            graphics.FillRectangle(brush, rectSymbol);
                            break;

                        case TrendWaveform.NodeStyleEnum.Circle:
                            graphics.DrawEllipse(pen, rectSymbol);
                            break;

                        case TrendWaveform.NodeStyleEnum.CircleFilled:
                            graphics.FillEllipse(brush, rectSymbol);
                            break;

                        case TrendWaveform.NodeStyleEnum.Triangle:
                            graphics.DrawPolygon(pen, pointsTriangle);
                            break;

                        case TrendWaveform.NodeStyleEnum.TriangleFilled:
                            graphics.FillPolygon(brush, pointsTriangle);
                            break;

                        case TrendWaveform.NodeStyleEnum.Cross:
                            graphics.DrawLine(pen, rectSymbol.Left, rectSymbol.Top, rectSymbol.Right, rectSymbol.Bottom);
                            graphics.DrawLine(pen, rectSymbol.Left, rectSymbol.Bottom, rectSymbol.Right, rectSymbol.Top);
                            break;

                        case TrendWaveform.NodeStyleEnum.Diamond:
                            graphics.DrawPolygon(pen, new[]
                            {
                                new PointF(rectSymbol.X + rectSymbol.Width / 2, rectSymbol.Top),
                                new PointF(rectSymbol.Right, rectSymbol.Y + rectSymbol.Height / 2),
                                new PointF(rectSymbol.X + rectSymbol.Width / 2, rectSymbol.Bottom),
                                new PointF(rectSymbol.Left, rectSymbol.Y + rectSymbol.Height / 2)
                            });
                            break;

                        case TrendWaveform.NodeStyleEnum.Dash:
                            graphics.DrawLine(pen, rectSymbol.Left, rectSymbol.Y + rectSymbol.Height / 2, rectSymbol.Right, rectSymbol.Y + rectSymbol.Height / 2);
                            break;

                        case TrendWaveform.NodeStyleEnum.None:
                            break;

                        default:
                            graphics.FillRectangle(brush, rectSymbol);
                            break;
                    }
                }
            }
        }


        /// <summary>
        /// Inverts the band from x1 to x2 in client pixels over the plot's height, turning
        /// GraphRectangle's logical top and height into pixels in proportion to MaximumDimension.
        /// FillReversibleRectangle needs screen coordinates, and inverting the same band twice
        /// restores it, which is how the drag highlight grows, shrinks and is erased.
        /// </summary>
        protected virtual void InvertRegion(int x1, int x2)
        {
            Rectangle region = new Rectangle();
            region.X = x1;
            region.Y = (int)(ClientRectangle.Height * (GraphRectangle.Top / (float)Axis.MaximumDimension)) + 1;
            region.Width = x2 - x1;
            region.Height = (int)(ClientRectangle.Height * (GraphRectangle.Height / (float)Axis.MaximumDimension));

            ControlPaint.FillReversibleRectangle(RectangleToScreen(region), Color.Yellow);
        }

        /// <summary>
        /// Starts a drag only for a left press whose world position is strictly inside
        /// GraphRectangle; both points start at the press, so the highlight begins empty.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                if ((AxisX.PixelToWorld(e.Location.X) > GraphRectangle.Left) && (AxisX.PixelToWorld(e.Location.X) < GraphRectangle.Right))
                {
                    if ((AxisY.PixelToWorld(e.Location.Y) > GraphRectangle.Top) && (AxisY.PixelToWorld(e.Location.Y) < GraphRectangle.Bottom))
                    {
                        firstMousePoint = e.Location;
                        lastMousePoint = e.Location;
                        mouseValid = true;
                    }
                }
            }
        }

        /// <summary>
        /// While dragging, the new X is clamped to the plot edges and only the strip between the
        /// previous and new X is inverted, keeping the highlighted band equal to the span from
        /// firstMousePoint to lastMousePoint. Without a drag, the cursor is tested against the node
        /// boxes to fill TrendMessage.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (mouseValid)
            {
                if (e.Button == MouseButtons.Left)
                {
                    Point newPoint = e.Location;

                    if (AxisX.PixelToWorld(newPoint.X) < GraphRectangle.Left)
                    {
                        newPoint.X = AxisX.WorldToPixel(GraphRectangle.Left);
                    }
                    if (AxisX.PixelToWorld(newPoint.X) > GraphRectangle.Right)
                    {
                        newPoint.X = AxisX.WorldToPixel(GraphRectangle.Right);
                    }
                    if ((AxisX.PixelToWorld(newPoint.X) > GraphRectangle.Left) && (AxisX.PixelToWorld(newPoint.X) < GraphRectangle.Right))
                    {
                        InvertRegion(lastMousePoint.X, newPoint.X);
                        lastMousePoint = newPoint;

                    }
                }
            }
            else
            {
                // Converts the cursor to logical units, flipping Y so it grows upward, to match
                // the coordinates that ScaledValueToLogicalValue gives the points.
                int pointX = (int)((double)e.Location.X / ClientRectangle.Width * Axis.MaximumDimension);
                int pointY = (int)(Axis.MaximumDimension - ((double)e.Location.Y / ClientRectangle.Height * Axis.MaximumDimension));
                double scaleX = AxisX.LogicalValueToScaledValue(pointX);

                foreach (TrendWaveform waveform in Waveforms)
                {

                    int uiPoint = 0;

                    foreach (TrendWaveform.TrendPoint point in waveform.Points)
                    {
                        PointF cpoint = new PointF();
                        cpoint.X = (float)AxisX.ScaledValueToLogicalValue(point.X);
                        cpoint.Y = (float)AxisY.ScaledValueToLogicalValue(point.Y);
                        // Same box as the drawn symbol: from (X - 40, Y - 80), 80 wide and 160
                        // tall.
                        RectangleF rect = new RectangleF(cpoint.X - nodeWidth / 2, cpoint.Y - nodeWidth / 2 - nodeWidth / 2, nodeWidth, nodeHeight);

                        if (rect.Contains(pointX, pointY))
                        {
                            // Node is read as a SpirometryForcedTest here; the first box
                            // containing the cursor wins and the method returns.
                            SpirometryForcedTest data = (point.Node as SpirometryForcedTest);
                            double fev1 = data.GetMeasurement(SpirometryParameter.Fev1).Value;
                            double fvc = data.GetMeasurement(SpirometryParameter.Fvc).Value;
                            double pef = data.GetMeasurement(SpirometryParameter.Pef).Value;
                            double fev1fvc = data.GetMeasurement(SpirometryParameter.Fev1Fvc).Value;

                            string sTestType;
                            string s;
                            if (data.Stage == 0)
                            {
                                sTestType = rp.GetString("Base");
                            }
                            else if (data.Stage == 1)
                            {
                                sTestType = rp.GetString("PostBd") + "1";
                            }
                            else
                            {
                                sTestType = rp.GetString("PostBd") + "2";
                            }

                            // With Lps, PEF is shown with two decimals as stored; otherwise it is
                            // multiplied by 60 and shown as a whole number, so 8.25 becomes 495.
                            // Names are padded to 15 characters, or 10 for the ratio and stage,
                            // and lines are separated by \n\r.
                            if (settings.DisplaySettings.FlowUnits == LorveTor.Business.Spirometry.Settings.FlowUnit.Lps)
                            {
                                s = String.Format("{0,-15} {1,6:0.00}\n\r{2,-15} {3,6:0.00}\n\r{4,-10} {5,4:0}%\n\r{6,-15} {7,6:0.00}\n\r{8,-10}",
                                            rp.GetString("ParamFvc"), fvc,
                                            rp.GetString("ParamFev1"), fev1,
                                            rp.GetString("ParamFev1Fvc"), fev1fvc,
                                            rp.GetString("ParamPef"), pef,
                                            sTestType
                                        );

                            }
                            else
                            {
                                s = String.Format("{0,-15} {1,6:0.00}\n\r{2,-15} {3,6:0.00}\n\r{4,-10} {5,4:0}%\n\r{6,-15} {7,6:0}\n\r{8,-10}",
                                            rp.GetString("ParamFvc"), fvc,
                                            rp.GetString("ParamFev1"), fev1,
                                            rp.GetString("ParamFev1Fvc"), fev1fvc,
                                            rp.GetString("ParamPef"), (pef * 60),
                                            sTestType
                                        );
                            }
                            TrendMessage = s;
                            Invalidate();
                            return;
                        }
                        uiPoint++;
                    }
                    // Runs after each waveform with no hit, so a move that hits nothing clears
                    // TrendMessage and invalidates once per waveform, while a hit in a later
                    // waveform still replaces the text.
                    TrendMessage = "";
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// A left release after a drag wider than 10 pixels tries ZoomIn; otherwise the band
        /// between the stored points is inverted back and the control repainted. A right release
        /// steps out one zoom level.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if (e.Button == MouseButtons.Left)
            {
                if ((Math.Abs(lastMousePoint.X - firstMousePoint.X) > 10) && mouseValid)
                {
                    // When ZoomIn succeeds it invalidates, and the repaint replaces the highlight,
                    // so no second inversion is needed.
                    if (!ZoomIn())
                    {
                        InvertRegion(firstMousePoint.X, lastMousePoint.X);
                    }
                }
                else
                {
                    InvertRegion(firstMousePoint.X, lastMousePoint.X);
                    Invalidate();
                   
                }
                mouseValid = false;
            }
            else if (e.Button == MouseButtons.Right)
            {
                ZoomOut();
            }
            mouseValid = false;
        }

        /// <summary>
        /// Tests the double-click position with the same conversion and box as hovering, and raises
        /// NodeSelected for the first node found, in waveform and then point order.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);

            int pointX = (int)((double)e.Location.X / ClientRectangle.Width * Axis.MaximumDimension);
            int pointY = (int)(Axis.MaximumDimension - ((double)e.Location.Y / ClientRectangle.Height * Axis.MaximumDimension));
            double scaleX = AxisX.LogicalValueToScaledValue(pointX);

            foreach (TrendWaveform waveform in Waveforms)
            {

                int uiPoint = 0;

                foreach (TrendWaveform.TrendPoint point in waveform.Points)
                {
                    PointF cpoint = new PointF();
                    cpoint.X = (float)AxisX.ScaledValueToLogicalValue(point.X);
                    cpoint.Y = (float)AxisY.ScaledValueToLogicalValue(point.Y);
                    RectangleF rect = new RectangleF(cpoint.X - nodeWidth / 2, cpoint.Y - nodeWidth, nodeWidth, nodeHeight);

                    if (rect.Contains(pointX, pointY))
                    {
                        OnNodeSelected(point.Node);
                        return;
                    }
                    uiPoint++;
                }
            }
        }

        /// <summary>
        /// Raises NodeSelected only when a handler is attached; protected virtual so that a
        /// subclass can react to selections.
        /// </summary>
        protected virtual void OnNodeSelected(object node)
        {
            if (NodeSelected != null)
            {
                NodeSelected(this, new NodeSelectedEventArgs(node));
            }
        }
        #endregion

        #region Public Classes
        /// <summary>
        /// Represents a waveform to be drawn in a grid control.
        /// </summary>
        public class TrendWaveform : Waveform
        {
            #region Public Methods
            /// <summary>
            /// Label drawn by DrawLegend beside this waveform's line sample.
            /// </summary>
            public string Text
            {
                get { return text; }
            }

            /// <summary>
            /// Symbol that DrawSymbol draws at each point.
            /// </summary>
            public NodeStyleEnum NodeStyle
            {
                get { return nodeStyle; }
            }

            /// <summary>
            /// Consecutive entries are joined by segments in list order, so the line follows the
            /// order in which points were added.
            /// </summary>
            public List<TrendPoint> Points
            {
                get { return points; }
            }

            #endregion

            #region Private Fields
            string text;
            List<TrendPoint> points = new List<TrendPoint>(10);

            /// <summary>
            /// Nodestyle:
            /// </summary>
            NodeStyleEnum nodeStyle;
            #endregion

            /// <summary>
			/// Constructor.
			/// </summary>
			/// <param name="colour">Specifies colour to draw waveform.</param>
			/// <param name="dashStyle">Specifies dash style waveform is to be drawn with.</param>
			public TrendWaveform(Color colour, DashStyle dashStyle, NodeStyleEnum nodeStyle, string txt)
				:
				base(colour, 1, dashStyle, 100 /* Should not make any difference*/)
			{
                this.nodeStyle = nodeStyle;
                this.text = txt;
			}

            public TrendWaveform(Color colour, NodeStyleEnum nodeStyle, string txt)
                :
                base(colour, 1, 100 /* Should not make any difference*/)
            {
                this.nodeStyle = nodeStyle;
                this.text = txt;
            }

			/// <summary>
			/// Specifies format of points when being added to waveform.
			/// </summary>
            public struct TrendPoint
            {
                /// <summary>
                /// X is placed by AxisX against the range SetTrendScale sets from currentZoom,
                /// which is in Minutes units; Y is placed by AxisY.
                /// </summary>
                public double X, Y;
                /// <summary>
                /// Read as a Test when drawing and as a SpirometryForcedTest when hovering, and
                /// passed unchanged to NodeSelected on a double click.
                /// </summary>
                public object Node;

                /// <summary>
                /// Creates a trend waveform point used by the TrendGraphControl class
                /// </summary>
                public TrendPoint(double x, double y, object node)
                {
                    this.X = x;
                    this.Y = y;
                    Node = node;
                }
            }
            /// <summary>
            /// Specificies styles for nodes.
            /// </summary>
            public enum NodeStyleEnum
            {
                Rectangle,
                RectangleFilled,
                Circle,
                CircleFilled,
                Triangle,
                TriangleFilled,
                Cross,
                Diamond,
                Dash,
                /// <summary>
                /// Draws no symbol, yet the point is still joined by segments and can still be
                /// hovered over or double-clicked.
                /// </summary>
                None,
            }
            #endregion
        }
        #endregion

        
        public ICollection<IExamination> Exams;
        public LorveTor.Business.Spirometry.NormalValues.NormalValueList normValList;
        public IExamination[] exams;
        /// <summary>
        /// Start of the range used by SetToFullDateRange; at its default value it is replaced by
        /// seven days before now.
        /// </summary>
        public DateTime firstPrintDate;
        public DateTime lastPrintDate;
        public bool insufficientData = false;
    }
}
