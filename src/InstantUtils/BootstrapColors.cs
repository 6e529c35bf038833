/*
 * Named RGB colors kept as shared static readonly values, so any writer or form code can use the
 * same palette.
 */
using System.Drawing;

namespace InstantUtils
{
    public static class BootstrapColors
    {
        public static readonly Color Primary = Color.FromArgb(51, 122, 183);
        public static readonly Color Success = Color.FromArgb(92, 184, 92);
        public static readonly Color Info = Color.FromArgb(91, 192, 222);
        public static readonly Color Warning = Color.FromArgb(240, 173, 78);
        public static readonly Color Danger = Color.FromArgb(217, 83, 79);
    }
}
