/*
 * Shared plotting colours for test stages. They are static and not readonly, so any code may
 * reassign them.
 */
using System.Drawing;

namespace SpiroConnect
{
    public class TestStageColors
    {
        public static Color NotBestColor = Color.Gray;
        public static Color BaseColor = Color.Red;
        public static Color Post1Color = Color.Green;
        public static Color Post2Color = Color.Purple;
    }
}
