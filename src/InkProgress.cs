/*
 * Draws a rounded progress track and a jade fill whose width follows Current over Maximum, both
 * read through delegates at paint time, and copies the same whole percent into the Percent label.
 * Nothing here updates the bar on its own: the owner must invalidate it when progress changes, and
 * both delegates must be set before the first paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AutoUpdateApp
{
    /// <summary>
    /// The update's progress bar. It reads its value through Current and Maximum when it paints,
    /// and writes the same share as "N%" into Percent.
    /// </summary>
    internal sealed class InkProgress : Panel
    {
        public Func<int> Current;
        public Func<int> Maximum;
        public Label Percent;

        public InkProgress()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e) { InkPaint.Backdrop(this, e.Graphics); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Current is clamped into 0..max, so an overshoot or a negative value cannot draw past
            // the track.
            int max = Maximum(), value = Math.Max(0, Math.Min(Current(), max));
            // Example: 43 of 100 gives 43; the long multiply keeps 100 × value from overflowing on
            // large counts, and a maximum of zero reads as 0%.
            int pct = max > 0 ? (int)(100L * value / max) : 0;
            var track = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (var path = InkPaint.Round(track, track.Height / 2)) using (var fill = new SolidBrush(Color.FromArgb(226, 221, 211))) g.FillPath(fill, path);
            if (pct > 0)
            {
                // The fill is never narrower than the track height, so a small percentage still
                // shows as a full round cap.
                using (var path = InkPaint.Round(new RectangleF(track.X, track.Y, Math.Max(track.Height, track.Width * pct / 100f), track.Height), track.Height / 2))
                using (var fill = new SolidBrush(InkPaint.Jade)) g.FillPath(fill, path);
            }
            // The label changes during paint, so its text only moves when the bar repaints.
            if (Percent != null) Percent.Text = pct + "%";
        }
    }
}
