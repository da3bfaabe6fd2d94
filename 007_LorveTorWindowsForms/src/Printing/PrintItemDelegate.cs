/*
 * Declares a print callback taking page event data, y, rowOffset and rowCount, returning a Size.
 */
using System.Drawing.Printing;

namespace LorveTor.WindowsForms.Printing
{
    public delegate System.Drawing.Size PrintItemDelegate(PrintPageEventArgs e, int y, int rowOffset, int rowCount);
}
