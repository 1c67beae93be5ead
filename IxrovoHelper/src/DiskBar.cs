/*
 * Paints a rounded bar showing how full a drive is. SetValue stores a clamped used fraction and a
 * warning colour, then invalidates so that OnPaint redraws from those two fields.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Ixrovo
{
    // A bar showing how much of the drive is used.
    internal class DiskBar : Control
    {
        double usedFraction;
        Color barColor = Theme.Green;

        public DiskBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public void SetValue(double freeFraction)
        {
            // Clamped to 0..1, so 0.15 free gives 0.85 used, and -0.2 free still draws a full bar.
            usedFraction = Math.Max(0, Math.Min(1, 1 - freeFraction));
            // Both tests are strict, so exactly 0.10 free is amber and exactly 0.20 free is green.
            barColor = freeFraction < 0.10 ? Theme.Red : freeFraction < 0.20 ? Theme.Amber : Theme.Green;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent == null ? Theme.Mist : Parent.BackColor);

            var rect = new RectangleF(0, 0, Width - 1, Height - 1);
            using (GraphicsPath track = Brand.RoundRect(rect, rect.Height / 2f))
            using (var trackBrush = new SolidBrush(Theme.Line))
                g.FillPath(trackBrush, track);

            float fill = (float)(rect.Width * usedFraction);
            // Fills of one pixel or less are skipped. Narrower fills are widened to the bar height
            // so the rounded ends still meet.
            if (fill > 1f)
            {
                using (GraphicsPath bar = Brand.RoundRect(new RectangleF(0, 0, Math.Max(fill, rect.Height), rect.Height), rect.Height / 2f))
                using (var barBrush = new SolidBrush(barColor))
                    g.FillPath(barBrush, bar);
            }
        }
    }
}
