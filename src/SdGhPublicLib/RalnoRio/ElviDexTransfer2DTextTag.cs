using System.Drawing;
using Rhino.Geometry;

namespace RalnoRio
{
    // Data carried in pipeline for a 2D tag element
    public class ElviDexTransfer2DTextTag
    {
        // Text to display
        public string text;

        // Location to display
        public Point3d location;

        // Text Color
        public Color color;

        // Is color default?
        public bool defaultcolor;

        /// <summary>
        /// Stores each argument without checks; color keeps whatever value is passed even when
        /// bDefaultColor is true.
        /// </summary>
        public ElviDexTransfer2DTextTag(string t, Point3d l, Color c, bool bDefaultColor)
        {
            text = t;
            location = l;
            color = c;
            defaultcolor = bDefaultColor;
        }
    }
}
