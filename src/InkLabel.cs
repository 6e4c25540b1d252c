using System.Windows.Forms;

namespace AutoUpdateApp
{
    /// <summary>
    /// A label that shows its text over the window's art, with no box of colour behind it.
    /// </summary>
    internal sealed class InkLabel : Label
    {
        public InkLabel()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e) { InkPaint.Backdrop(this, e.Graphics); }
    }
}
