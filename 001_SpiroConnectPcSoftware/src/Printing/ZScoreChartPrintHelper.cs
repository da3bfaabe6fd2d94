/*
 * Renders a WPF Z-score chart into a System.Drawing Bitmap so it can go into printed output.
 * CreateBitmap builds the view model and view, and PrepareControlForPrinting then runs four steps
 * in order. It hosts the control in an HwndSource as the root visual, lays it out at the requested
 * size on its dispatcher, renders it at 96 dpi, and converts the result through a BMP stream. The
 * HwndSource is kept in a field and released by Dispose.
 */
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Quality.Ats;
using Microsoft.Win32;
using SpiroConnectPcSoftware.ViewModels.ZScores;
using SpiroConnectPcSoftware.Views.ZScores;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SpiroConnectPcSoftware.Printing
{
    public class ZScoreChartPrintHelper : IDisposable
    {
        private bool disposedValue;
        HwndSource _hwndSource;

        public Bitmap CreateBitmap(IList<SpiroConnect.Results.DisplayMeasurement> displayMeasurements, bool showVC, int width, int height)
        {
            var viewModel = new ZScoreChartViewModel();
            // The showVC flag is passed through to the view model along with the measurements.
            viewModel.SetChartData(displayMeasurements, showVC);

            var zScoreChart = new ZScoreChartView
            {
                DataContext = viewModel
            };

            zScoreChart.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x00, 0x00));
            zScoreChart.BorderThickness = new Thickness(2);

            var printedControl = PrepareControlForPrinting(zScoreChart, width, height);

            return printedControl;
        }

        public Bitmap PrepareControlForPrinting(FrameworkElement control, int width, int height)
        {
            // The new source replaces whatever the field held before, and only the most recent one
            // is disposed by Dispose.
            _hwndSource = PrepareRootVisual(control);
            PrepareControl(control, width, height);
            var bmp = RenderWpfControlToBitmap(control);
            return ConvertBitmapSourceToBitmap(bmp);
        }

        private void PrepareControl(FrameworkElement control, int width, int height)
        {
            // Runs synchronously on the control's dispatcher at Render priority. Measure and
            // Arrange use the full width and height, so the ActualWidth and ActualHeight read
            // afterwards match the requested size.
            control.Dispatcher.Invoke(
                new Action(delegate ()
                {
                    control.Measure(new System.Windows.Size(width, height));
                    control.Arrange(new Rect(0, 0, width, height));
                    control.UpdateLayout();
                    control.ApplyTemplate();
                }),
            DispatcherPriority.Render);
        }

        private BitmapSource RenderWpfControlToBitmap(FrameworkElement control)
        {
            // The actual size is truncated to whole pixels before the render target is created.
            int actualWidth = (int)control.ActualWidth;
            int actualHeight = (int)control.ActualHeight;

            // render control to bitmap
            int scale = 1; // increase this to increase resolution
            // With a scale of 1, the bitmap is 96 dpi, so its pixel size equals the control's size
            // in device-independent units.
            var rtb = new RenderTargetBitmap(actualWidth * scale, actualHeight * scale, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            rtb.Render(control);
            return rtb;
        }

        private Bitmap ConvertBitmapSourceToBitmap(BitmapSource source)
        {
            Bitmap bmp;
            // convert BitmapSource to Bitmap
            using (MemoryStream stream = new MemoryStream())
            {
                // BMP encoding keeps the rendered pixels without compression loss on the way to
                // GDI+.
                BmpBitmapEncoder bitmapEncoder = new BmpBitmapEncoder();
                bitmapEncoder.Frames.Add(BitmapFrame.Create(source));
                bitmapEncoder.Save(stream);
                using (Bitmap tempBmp = new Bitmap(stream))
                {
                    // clone to release from resources used by tempBmp
                    bmp = new Bitmap(tempBmp);
                }
            }
            return bmp;
        }

        /// <summary>
        /// The hook returns zero and leaves handled false, so every message still gets default
        /// handling.
        /// </summary>
        private IntPtr ApplicationMessageFilter(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            return IntPtr.Zero;
        }

        public HwndSource PrepareRootVisual(FrameworkElement control)
        {
            // The HwndSource uses default parameters apart from the hook, and it gives the control
            // a presentation source before it is laid out and rendered.
            var src = new HwndSource(new HwndSourceParameters { HwndSourceHook = ApplicationMessageFilter });
            src.RootVisual = control;
            return src;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposedValue flag makes repeated Dispose calls do nothing after the first.
            if (!disposedValue)
            {
                if (disposing)
                {
                    _hwndSource?.Dispose();
                    _hwndSource = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
