using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using LorveTor.Common;
using PdfSharp.Pdf.IO;
using SpiroConnect.Common.Settings;
using SpiroConnectPcSoftware.Calibration;
using SpiroConnectPcSoftware.Printing;
using Xunit;

namespace SpiroConnect.Tests.Printing
{
    /// <summary>
    /// J21: the calibration history, read from the calibration.csv beside the database, saved as a
    /// PDF on a machine without a printer (needs an X display: xvfb-run).
    /// </summary>
    public class CalibrationHistoryPdfTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sc-calibpdf-" + Guid.NewGuid().ToString("N"));
        private readonly IResourceProvider resources = new LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager);

        public CalibrationHistoryPdfTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>The 22-field layout the calibration results form appends, header first.</summary>
        private List<string[]> WriteAndReadHistory(int records)
        {
            var csv = new StringBuilder("Type,SerialNumber,CheckDate,Firmware,LastCalibration,LastCheck,PrevPplExp,PrevPplInsp,NewPplExp,NewPplInsp,LowVolExp,LowVolInsp,MidVolExp,MidVolInsp,HighVolExp,HighVolInsp,AveVolExp,AveVolInsp,ErrExp,ErrInsp,Result,UserName\n");
            for (int i = 0; i < records; i++)
            {
                var date = new DateTime(2026, 1, 1).AddDays(i).ToString("yyyy-MM-dd HH:mm");
                csv.Append($"Check,4711,{date},1.2.3,{date},{date},100.5,99.5,100.5,99.5,2.98,2.99,3.01,3.02,3.00,2.97,3.00,2.99,0.4,-0.6,OK,tech{i}\n");
            }
            var path = Path.Combine(folder, "calibration.csv");
            File.WriteAllText(path, csv.ToString(), Encoding.UTF8);
            return new CalibrationCsvFileReader(path).ReadLines();
        }

        private byte[] CreatePdf(List<string[]> lines)
        {
            var document = new CalibHistoryPrintDocument(new SpiroConnectSettings(), "SpiroConnect", "1.0", resources, lines);
            return new PdfPrintDocumentCreator().Create(document, true);
        }

        [Fact]
        public void ShortHistoryGivesOneLandscapeA4Page()
        {
            var lines = WriteAndReadHistory(3);
            var tempFiles = Directory.GetFiles(Path.GetTempPath()).Length;

            var pdf = PdfReader.Open(new MemoryStream(CreatePdf(lines)), PdfDocumentOpenMode.Import);

            // The page's temporary image file is gone again.
            Assert.Equal(tempFiles, Directory.GetFiles(Path.GetTempPath()).Length);

            Assert.Equal("004711", lines[0][1]);
            Assert.Equal(1, pdf.PageCount);
            // No printer answers here, so the page is A4 turned to landscape (11.69 x 8.27 in).
            Assert.Equal(11.69 * 72, pdf.Pages[0].Width.Point, 0);
            Assert.Equal(8.27 * 72, pdf.Pages[0].Height.Point, 0);
        }
    
        [Fact]
        public void LongHistoryGivesEveryPageTheDocumentLaysOut()
        {
            var lines = WriteAndReadHistory(60);

            var pdf = PdfReader.Open(new MemoryStream(CreatePdf(lines)), PdfDocumentOpenMode.Import);

            // The pages the document itself lays out on landscape A4 with its half-inch margins,
            // drawn one by one as a print preview would.
            int laidOut = 0;
            var document = new CalibHistoryPrintDocument(new SpiroConnectSettings(), "SpiroConnect", "1.0", resources, lines);
            using (var page = new Bitmap(3507, 2481))
            using (var graphics = Graphics.FromImage(page))
            {
                page.SetResolution(300, 300);
                var args = new PrintPageEventArgs(graphics, new Rectangle(50, 50, 1069, 777), new Rectangle(0, 0, 1169, 827), document.DefaultPageSettings);
                while (document.PerformPrintPage(args) && laidOut < 100)
                {
                    laidOut++;
                }
                laidOut++;
            }
            Assert.True(laidOut > 1);
            Assert.Equal(laidOut, pdf.PageCount);
        }
    }
}
