/*
 * Draws a check box by hand: the backdrop, then a rounded square sized by UiScale and centred
 * vertically, a jade fill with a white tick when checked, and the text to its right. Colours turn
 * muted when the control is disabled. The owner must set UiScale, since at zero the box shrinks to
 * nothing.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AutoUpdateApp
{
    /// <summary>
    /// A check box whose box and text are drawn at UiScale over the window's art.
    /// </summary>
    internal sealed class InkCheckBox : CheckBox
    {
        public float UiScale;

        public InkCheckBox()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e) { InkPaint.Backdrop(this, e.Graphics); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Painted here as well: Mono's DrawToBitmap, which the preview uses, skips it otherwise.
            OnPaintBackground(e);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color ink = Enabled ? ForeColor : InkPaint.Muted;
            // At UiScale 1.5 the box is 30 pixels square with a corner radius of 6.
            float side = 20 * UiScale;
            var box = new RectangleF(1, (Height - side) / 2, side, side);
            using (var path = InkPaint.Round(box, 4 * UiScale))
            {
                // The checked fill is jade only while enabled; the outline is drawn after it so it
                // stays visible over the fill.
                if (Checked) using (var fill = new SolidBrush(Enabled ? InkPaint.Jade : InkPaint.Muted)) g.FillPath(fill, path);
                using (var pen = new Pen(ink, System.Math.Max(1f, 1.5f * UiScale))) g.DrawPath(pen, path);
            }
            if (Checked)
            {
                // The tick's points are fractions of the box side, so the tick scales with the
                // box.
                using (var tick = new Pen(Color.White, System.Math.Max(1.5f, 2.5f * UiScale)))
                    g.DrawLines(tick, new[] { new PointF(box.X + side * 0.22f, box.Y + side * 0.52f), new PointF(box.X + side * 0.42f, box.Y + side * 0.72f), new PointF(box.X + side * 0.78f, box.Y + side * 0.3f) });
            }
            // The text starts eight scaled pixels past the box and takes the remaining width.
            var textBox = Rectangle.Round(new RectangleF(box.Right + 8 * UiScale, 0, Width - box.Right - 8 * UiScale, Height));
            TextRenderer.DrawText(g, Text, Font, textBox, ink, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.SingleLine);
        }
    }
}
