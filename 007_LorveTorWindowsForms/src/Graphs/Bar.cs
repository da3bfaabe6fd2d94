/*
 * Holds the fill colour, thickness and length of one bar as plain settable properties.
 */
using System.Drawing;

namespace LorveTor.WindowsForms.Graphs
{
    public class Bar
    {
        #region Constructors
        /// <summary>
        /// Length keeps its default value of 0.
        /// </summary>
        public Bar( Color colour, float thick )
        {
            FillColour = colour;
            Thickness = thick;
        }

        public Bar( Color colour, float thick, float length )
        {
            FillColour = colour;
            Thickness = thick;
            Length = length;
        }

        #endregion

        #region Public Properties

        public Color FillColour { get; set; }
        public float Thickness { get; set; }
        public float Length { get; set; }

        #endregion
    }
}
