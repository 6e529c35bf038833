/*
 * Base type for writers that output a line of text in a chosen color.
 */
using System.Drawing;

namespace InstantUtils
{
    public abstract class ColoredTextWriter
    {
        public abstract void WriteLineColored(string value, Color color);
    }
}
