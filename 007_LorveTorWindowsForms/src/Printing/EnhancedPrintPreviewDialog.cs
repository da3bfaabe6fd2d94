using System.Windows.Forms;

namespace LorveTor.WindowsForms.Printing
{
    /// <summary>
    /// Dialog that shows the pages of a print document and lets the user print them.
    /// Set <see cref="PrintPreviewDialog.Document"/> and call ShowDialog.
    /// </summary>
    public class EnhancedPrintPreviewDialog : PrintPreviewDialog
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EnhancedPrintPreviewDialog"/> class, drawing
        /// the preview pages anti-aliased.
        /// </summary>
        public EnhancedPrintPreviewDialog()
        {
            UseAntiAlias = true;
        }
    }
}
