/*
 * Owner-drawn WinForms button that paints a rounded pill whose colours follow hover, pressed,
 * enabled and Primary state. The mouse and enabled overrides only record state and call
 * Invalidate, and OnPaint reads those flags and draws everything itself. Primary is a plain field,
 * so a change to it shows only at the next repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Ixrovo
{
    // A rounded pill button with an ink outline. Primary fills it with the ink colour.
    internal class PillButton : Button
    {
        public bool Primary;
        private bool hover, down;

        public PillButton()
        {
            // UserPaint with double buffering hands all drawing to OnPaint without flicker.
            // ResizeRedraw repaints the whole pill on resize, since its shape depends on the
            // control's size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat; Cursor = Cursors.Hand;
            Font = new Font("Segoe UI Semibold", 9.75f);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears down, so dragging out with the button held doesn't leave the pressed
        /// look.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Clearing to the parent's background makes the corners outside the pill blend with
            // the surrounding form.
            g.Clear(Parent != null ? Parent.BackColor : Color.White);

            // The rectangle is inset so the 1.5-pixel outline stays inside the control. A 120 by
            // 36 button gives a 117.5 by 33.5 rectangle, and 16.75 is passed as the radius.
            RectangleF r = new RectangleF(1f, 1f, Width - 2.5f, Height - 2.5f);
            if (down) r.Offset(0, 1);                     // pressed: nudge down a pixel

            Color fill, text, ring;
            // Disabled takes precedence over both Primary and hover.
            if (!Enabled) { fill = Theme.Disabled; text = Color.White; ring = Theme.Disabled; }
            else if (Primary)
            {
                fill = hover ? Theme.InkHover : Theme.Ink; text = Color.White; ring = fill;
            }
            else
            {
                fill = hover ? Theme.Mist : Color.White; text = Theme.Ink; ring = Theme.Ink;
            }

            using (GraphicsPath path = Brand.RoundRect(r, r.Height / 2f))
            {
                using (SolidBrush fb = new SolidBrush(fill)) g.FillPath(fb, path);
                using (Pen pen = new Pen(ring, 1.5f)) g.DrawPath(pen, path);
            }

            if (Focused && ShowFocusCues)
            {
                // The focus ring sits 3 pixels inside the outline.
                RectangleF f = RectangleF.Inflate(r, -3, -3);
                using (GraphicsPath focusPath = Brand.RoundRect(f, f.Height / 2f))
                using (Pen fp = new Pen(Theme.Green, 2f)) g.DrawPath(fp, focusPath);
            }

            // NoPrefix draws an ampersand literally instead of treating it as a mnemonic, and
            // EndEllipsis shortens text that doesn't fit.
            TextRenderer.DrawText(g, Text, Font, Rectangle.Round(r), text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }
}
