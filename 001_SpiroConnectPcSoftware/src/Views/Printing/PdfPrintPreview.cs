using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Models;

namespace SpiroConnectPcSoftware.Views.Printing
{
    /// <summary>
    /// Print preview of a PDF held in memory (the merged report): every page is shown as an image,
    /// one under the other, and Print sends the pages to a printer chosen in the print dialog.
    /// </summary>
    public class PdfPrintPreview : Window
    {
        /// <summary>
        /// Pages are rendered at twice their size in points (144 dpi), sharp enough on screen and
        /// on paper.
        /// </summary>
        private const double RenderScale = 2.0;

        private readonly StackPanel _pages = new StackPanel();

        public PdfPrintPreview(byte[] pdf)
        {
            Title = "PDF";
            Width = 900;
            Height = 1000;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var printButton = new Button { Content = "Print", Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(4) };
            printButton.Click += PrintButton_Click;
            var toolBar = new ToolBar();
            toolBar.Items.Add(printButton);
            DockPanel.SetDock(toolBar, Dock.Top);

            using (var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(RenderScale)))
            {
                for (int i = 0; i < reader.GetPageCount(); i++)
                {
                    using (var pageReader = reader.GetPageReader(i))
                    {
                        int width = pageReader.GetPageWidth();
                        int height = pageReader.GetPageHeight();
                        // PDFium gives the page as BGRA bytes, 4 per pixel, row by row.
                        var bitmap = BitmapSource.Create(width, height, 96 * RenderScale, 96 * RenderScale,
                            PixelFormats.Bgra32, null, pageReader.GetImage(), width * 4);
                        _pages.Children.Add(new Image { Source = bitmap, Width = width / RenderScale, Height = height / RenderScale, Margin = new Thickness(8) });
                    }
                }
            }

            var dock = new DockPanel();
            dock.Children.Add(toolBar);
            dock.Children.Add(new ScrollViewer { Content = _pages, Background = Brushes.Gray, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = dock;
        }

        /// <summary>
        /// One printed page per PDF page, each scaled to the printable area.
        /// </summary>
        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            var printDialog = new PrintDialog();
            if (printDialog.ShowDialog() != true)
            {
                return;
            }

            var document = new FixedDocument();
            var pageSize = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);
            document.DocumentPaginator.PageSize = pageSize;
            foreach (Image pageImage in _pages.Children)
            {
                var fixedPage = new FixedPage { Width = pageSize.Width, Height = pageSize.Height };
                fixedPage.Children.Add(new Image { Source = pageImage.Source, Width = pageSize.Width, Height = pageSize.Height, Stretch = Stretch.Uniform });
                var content = new PageContent();
                ((System.Windows.Markup.IAddChild)content).AddChild(fixedPage);
                document.Pages.Add(content);
            }
            printDialog.PrintDocument(document.DocumentPaginator, Title);
        }
    }
}
