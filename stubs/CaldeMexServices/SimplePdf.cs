// Stands in for the PDF reports the CaldeMex services return: a one-page PDF (Helvetica, plain
// text lines) written by hand, so the stand-in server needs no PDF library.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CaldeMexServices
{
    /// <summary>
    /// Writes a one-page PDF holding the given lines of text.
    /// </summary>
    public static class SimplePdf
    {
        /// <summary>
        /// Builds the PDF bytes: catalog, page tree, one page, the Helvetica font and the content
        /// stream, with a cross-reference table giving each object's byte offset.
        /// </summary>
        public static byte[] Create(IEnumerable<string> lines)
        {
            var content = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL\n");
            foreach (string line in lines)
                content.Append("(").Append(Escape(line)).Append(") Tj T*\n");
            content.Append("ET");

            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Length " + Encoding.ASCII.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream"
            };

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("0000000000", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        private static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text ?? "")
            {
                if (c == '(' || c == ')' || c == '\\')
                    sb.Append('\\');
                sb.Append(c < 32 || c > 126 ? '?' : c);
            }
            return sb.ToString();
        }
    }
}
