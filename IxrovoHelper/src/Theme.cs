using System.Drawing;

namespace Ixrovo
{
    /// <summary>The colours every window uses.</summary>
    internal static class Theme
    {
        public static readonly Color Green = Color.FromArgb(46, 160, 92);
        public static readonly Color Amber = Color.FromArgb(214, 140, 20);
        public static readonly Color Red = Color.FromArgb(200, 52, 52);
        // the dark header colour behind white text, and the same a shade lighter under the mouse
        public static readonly Color Ink = Color.FromArgb(22, 36, 29);
        public static readonly Color InkHover = Color.FromArgb(44, 66, 54);
        // pale card background
        public static readonly Color Mist = Color.FromArgb(240, 245, 242);
        public static readonly Color Line = Color.FromArgb(216, 225, 220);
        // grey secondary text
        public static readonly Color Soft = Color.FromArgb(96, 108, 102);
        // links and good news
        public static readonly Color Leaf = Color.FromArgb(24, 122, 70);
        public static readonly Color Disabled = Color.FromArgb(170, 178, 174);
    }
}
