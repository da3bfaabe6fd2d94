/*
 * Turns a CustomPrintDocument into a PDF through PDFsharp by painting each page into a GDI+ bitmap
 * and placing that bitmap on a PDF page as a JPEG image. GetDocument does all of this work, and
 * the two Create overloads either save the result to a file and optionally open it, or return it
 * as bytes. The page size comes from the default printer's paper size in hundredths of an inch,
 * falling back to the 827 × 1169 defaults. The static PdfQuality field sets the raster resolution
 * for every document made afterwards.
 */
using SpiroConnectPcSoftware.Printing;
using System;
using System.Drawing.Printing;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using LorveTor.WindowsForms.Printing;
using PdfSharp.Drawing;
using SpiroConnect.Properties;
using PdfSharp.Pdf;
using System.Reflection;

namespace SpiroConnectPcSoftware.Printing
{
    public class PdfPrintDocumentCreator
    {
        /// <summary>
        /// This field is static, so a change affects every instance: Low renders at 96 dpi, High at
        /// 600 dpi, and Medium or any unlisted value at 300 dpi.
        /// </summary>
        public static PdfQuality PdfQuality = PdfQuality.Medium;

        /// <summary>
        /// The defaults are in hundredths of an inch, the same unit as PaperSize, and are used when
        /// the printer settings can't be read.
        /// </summary>
        private const int defaultWidth = 827; // ints as we use these for bitmap size calcs
        private const int defaultHeight = 1169;

        public void Create(string fileName, CustomPrintDocument printDocument, bool showDocument, bool landscape)
        {
            GetDocument(printDocument, landscape).Save(fileName);

            if (showDocument)
            {
                try
                {
                    // Opening is attempted only after the file has been saved. Any failure is
                    // rethrown with the localised PdfViewError message, with the original
                    // exception kept as the inner exception.
                    System.Diagnostics.Process.Start(fileName);
                }
                catch (Exception ex)
                {
                    throw new Exception(Resources.PdfViewError, ex);
                }
            }
        }

        public byte[] Create(CustomPrintDocument printDocument, bool landscape)
        {
            byte[] output = null;
            // The byte overload runs the same rendering, then copies the saved PDF out of the
            // memory stream before the stream is disposed.
            var doc = GetDocument(printDocument, landscape);

            using (var memoryStream = new MemoryStream())
            {
                doc.Save(memoryStream, true);
                output = memoryStream.ToArray();
            }

            return output;
        }

        private PdfDocument GetDocument(CustomPrintDocument printDocument, bool landscape)
        {
            PdfDocument document = new PdfDocument();

            // The document metadata fields are all set to empty strings.
            document.Info.Title = "";
            document.Info.Author = "";
            document.Info.Subject = "";
            document.Info.Keywords = "";

            int pageWidth = defaultWidth;
            int pageHeight = defaultHeight;

            try
            {
                // Any exception here, such as having no printer available, is swallowed, and the
                // default size stays in place.
                PrinterSettings ps = new PrinterSettings();
                // values from DefaultPageSettings.PaperSize are in 100ths of an inch
                pageWidth = ps.DefaultPageSettings.PaperSize.Width;
                pageHeight = ps.DefaultPageSettings.PaperSize.Height;
            }
            catch (Exception)
            {
            }

            // Landscape only swaps the two dimensions, so for example 827 × 1169 becomes 1169 ×
            // 827.
            if (landscape)
            {
                int tempPageWidth = pageWidth;
                pageWidth = pageHeight;
                pageHeight = tempPageWidth;
            }

            Rectangle bounds = new Rectangle(0, 0, pageWidth, pageHeight);
            Margins pageMargins = GetMargins(printDocument.DefaultPageSettings);
            // The margin rectangle starts at the left and top margins, and its width removes both
            // side margins; for example, 827 − 50 − 50 = 727.
            Rectangle margins = new Rectangle(pageMargins.Left,
                pageMargins.Top,
                pageWidth - pageMargins.Left - pageMargins.Right,
                pageHeight - pageMargins.Bottom);

            float rx;
            float ry;
            switch (PdfQuality)
            {
                case PdfQuality.Low:
                    rx = 96;
                    ry = 96;
                    break;

                case PdfQuality.Medium:
                default:
                    rx = 300;
                    ry = 300;
                    break;

                case PdfQuality.High:
                    rx = 600;
                    ry = 600;
                    break;
            }

            // The bitmap size in pixels is the dpi times the size in inches. At Medium, 300 × 827
            // / 100 = 2481 pixels wide and 300 × 1169 / 100 = 3507 pixels high.
            int imageWidth = (int)(rx * pageWidth / 100);
            int imageHeight = (int)(ry * pageHeight / 100);
            using Bitmap img = new Bitmap(imageWidth, imageHeight, PixelFormat.Format32bppRgb);
            // Setting the resolution on the bitmap makes drawing in page units come out at the
            // real page size at this dpi.
            img.SetResolution(rx, ry);

            using Graphics graphics = Graphics.FromImage(img);
            // One PrintPageEventArgs and one bitmap are reused for every page. PerformPrintPage
            // reports whether another page follows, so the loop always renders at least one page.
            PrintPageEventArgs papr = new PrintPageEventArgs(graphics, margins, bounds, printDocument.DefaultPageSettings);

            bool morePages = true;
            while (morePages)
            {
                graphics.Clear(Color.White); // to prevent pdf printing issues when running under Mono (Linux)
                morePages = printDocument.PerformPrintPage(papr);
                // Each page goes through a temporary JPEG file, deleted once the page holds it.
                string imageFileName = Path.GetTempFileName();
                img.Save(imageFileName, ImageFormat.Jpeg);

                // Each PDF page gets the same size in inches as the rendered page; for example,
                // 827 / 100 = 8.27 inches wide.
                PdfPage page = new PdfPage(document);
                // Page sizes are specified in hundredths of an inch.
                page.Width = new XUnit(pageWidth / 100f, XGraphicsUnit.Inch);
                page.Height = new XUnit(pageHeight / 100f, XGraphicsUnit.Inch);

                XGraphics xGraphics = XGraphics.FromPdfPage(page);
                XImage xImage = XImage.FromFile(imageFileName);

                // Drawn at the page's size: the JPEG's own resolution is not always stored
                // (libgdiplus writes none), and PDFsharp would then take it as 72 dpi.
                xGraphics.DrawImage(xImage, 0, 0, page.Width.Point, page.Height.Point);

                xImage.Dispose();
                xImage = null;
                File.Delete(imageFileName);

                // Pages are added in the order they are rendered, which is the order of the print
                // document's pages.
                document.AddPage(page);
            }

            return document;
        }

        /// <summary>
        /// The document's margins. Mono's PageSettings gives them only when a printer is
        /// installed and otherwise throws InvalidPrinterException; the margins the document set
        /// are then read from the field that holds them.
        /// </summary>
        private static Margins GetMargins(PageSettings pageSettings)
        {
            try
            {
                return pageSettings.Margins;
            }
            catch (InvalidPrinterException)
            {
                var field = typeof(PageSettings).GetField("margins", BindingFlags.Instance | BindingFlags.NonPublic);
                return (Margins)field.GetValue(pageSettings);
            }
        }

        /// <summary>
        /// Converts centimetres to hundredths of an inch and truncates the result; for example, 1
        /// cm gives 39.37, which becomes 39.
        /// </summary>
        protected int ConvertToHundrethsInches(float centimetreVal)
        {
            return (int)(centimetreVal * 0.393700787f * 100);
        }
    }
}
