/*
 * Holds one text tag's values as it passes through the pipeline, with the location typed as object
 * so any value is accepted, and size and justification stored as strings.
 */
using System.Drawing;
using Rhino.Geometry;

namespace RalnoRio
{
    // Data carried in pipeline for tag item
    public class ElviDexTransfer3DTextTag
    {
        public string text;
        public object location;
        public string justification;
        public Color color;
        public bool defaultcolor;
        public string size;
        public BoundingBox bbox;
        /// <summary>
        /// Size comes before justification here, the reverse of the field order, so callers must
        /// pass them in this sequence.
        /// </summary>
        public ElviDexTransfer3DTextTag(string t, object l, string s, string j, Color c, bool bDefaultColor, BoundingBox _bbox)
        {
            text = t;
            location = l;
            size = s;
            justification = j;
            color = c;
            defaultcolor = bDefaultColor;
            bbox = _bbox;
        }
    }
}
