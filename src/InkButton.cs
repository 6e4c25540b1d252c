/*
 * Paints a WinForms button entirely by hand from its UiSpec entry, in a fixed layer order so each
 * layer sits on the one before: backdrop, then a skin image or a fallback fill, an optional tab
 * underline, the icon, the text, an arrow chevron and a focus rectangle. Mouse and enable events
 * only flip the hover and pressed flags and invalidate the button. On each paint, State turns
 * those flags plus Enabled and Selected into a skin index. Local maps the spec's window-coordinate
 * rectangles into the button by subtracting the spec's origin and scaling.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AutoUpdateApp
{
    /// <summary>
    /// A button that draws itself from its Handoff entry: the skin of its state, its icon, its
    /// text and its arrow, all at UiScale.
    /// </summary>
    internal sealed class InkButton : Button
    {
        /// <summary>
        /// Layout and art for this button; OnPaint uses it without a null check, so the owner must
        /// assign it before the control first paints.
        /// </summary>
        public UiSpec Spec;
        public AssetStore Assets;
        /// <summary>
        /// Multiplier from spec coordinates to control pixels; left at zero, every Local rectangle
        /// collapses to an empty one at the origin.
        /// </summary>
        public float UiScale;
        /// <summary>
        /// Set by the owner for the chosen tab or segment; it changes the fill, text colour and
        /// underline, and shows only while the button is neither hovered nor pressed.
        /// </summary>
        public bool Selected;
        private bool hover, pressed;

        public InkButton()
        {
            // UserPaint with double buffering hands all drawing to OnPaint, so each hover
            // invalidation repaints the whole button without flicker.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            FlatStyle = FlatStyle.Flat;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(System.EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears pressed, so dragging off with the mouse held does not leave the
        /// button drawn as pressed.
        /// </summary>
        protected override void OnMouseLeave(System.EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left mouse button counts as a press; any other button sets pressed to false.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { pressed = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(System.EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnPaintBackground(PaintEventArgs e) { InkPaint.Backdrop(this, e.Graphics); }

        /// <summary>Index into Skins: normal, hover, pressed, disabled, selected.</summary>
        private int State()
        {
            // The order sets priority: disabled beats pressed, pressed beats hover, and Selected
            // shows only when the mouse is not on the button.
            if (!Enabled) return 3;
            if (pressed) return 2;
            if (hover) return 1;
            return Selected ? 4 : 0;
        }

        /// <summary>A window-coordinate rectangle of the entry, in this control's pixels.</summary>
        private Rectangle Local(Rectangle r)
        {
            // Example: with Spec.X 100 and UiScale 1.5, a rectangle at window X 120 lands at
            // control X 30; rounding keeps the result on whole pixels.
            return Rectangle.Round(new RectangleF((r.X - Spec.X) * UiScale, (r.Y - Spec.Y) * UiScale, r.Width * UiScale, r.Height * UiScale));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Painted here as well: Mono's DrawToBitmap, which the preview uses, skips it otherwise.
            OnPaintBackground(e);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            var box = ClientRectangle;
            int state = State();
            // Skins drive drawing only when the normal skin is named; a blank entry for the
            // current state falls back to the normal skin.
            if (Spec.Skins != null && Spec.Skins[0] != "")
            {
                g.DrawImage(Assets.Get(Spec.Skins[state] != "" ? Spec.Skins[state] : Spec.Skins[0]), box);
            }
            else if (Spec.Style == "segment" && Selected)
            {
                // A selected segment without skins gets a rounded ink fill inset by half a pixel,
                // so the anti-aliased edge is not clipped; the corner radius scales with UiScale.
                using (var path = InkPaint.Round(new RectangleF(0.5f, 0.5f, box.Width - 1.5f, box.Height - 1.5f), 24 * UiScale)) using (var fill = new SolidBrush(InkPaint.Ink)) g.FillPath(fill, path);
            }
            else if (state == 1 || state == 2)
            {
                // Without skins, hover and press show as a light ink wash, with the pressed wash
                // twice as opaque as the hover wash.
                using (var tint = new SolidBrush(Color.FromArgb(state == 2 ? 40 : 20, InkPaint.Ink))) g.FillRectangle(tint, box);
            }
            if (Spec.Style == "tab" && Selected)
            {
                // The underline is at least two pixels thick, even at small scales.
                using (var line = new Pen(InkPaint.Jade, System.Math.Max(2f, 3 * UiScale))) g.DrawLine(line, 0, box.Height - 2, box.Width, box.Height - 2);
            }

            // Disabled always wins; a selected segment gets white to read on its ink fill, a
            // selected tab gets ink, and every other case keeps ForeColor.
            Color fore = !Enabled ? InkPaint.Muted : (Spec.Style == "segment" && Selected ? Color.White : (Spec.Style == "tab" && Selected ? InkPaint.Ink : ForeColor));
            Rectangle textBox = Spec.TextRect.IsEmpty ? box : Local(Spec.TextRect);
            if (Spec.Icon != "")
            {
                // Without an IconRect, the icon fills the button when there is no text, or else
                // takes a square as tall as the button at the left edge.
                Rectangle iconBox = Spec.IconRect.IsEmpty ? (Text == "" ? box : new Rectangle(0, 0, box.Height, box.Height)) : Local(Spec.IconRect);
                g.DrawImage(Assets.Get(Spec.Icon), iconBox);
                // The text then starts right of the icon, but only when TextRect does not place it
                // explicitly.
                if (Spec.TextRect.IsEmpty && Text != "") textBox = new Rectangle(iconBox.Right, 0, box.Width - iconBox.Right, box.Height);
            }
            if (Text != "")
            {
                // Centering applies only to text that fills the whole box; text in an explicit
                // TextRect is always left aligned.
                var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | (Spec.Align == "Center" && Spec.TextRect.IsEmpty ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left);
                TextRenderer.DrawText(g, Text, Font, textBox, fore, flags);
            }
            if (!Spec.ArrowRect.IsEmpty)
            {
                var a = Local(Spec.ArrowRect);
                // Draws a right-pointing chevron inside the arrow rectangle, inset a quarter of
                // its width on each side, with a line at least 1.5 pixels wide.
                using (var pen = new Pen(InkPaint.Muted, System.Math.Max(1.5f, 2 * UiScale)))
                    g.DrawLines(pen, new[] { new Point(a.Left + a.Width / 4, a.Top), new Point(a.Right - a.Width / 4, a.Top + a.Height / 2), new Point(a.Left + a.Width / 4, a.Bottom) });
            }
            // Draws the focus rectangle only when the system asks for focus cues, such as after
            // keyboard navigation.
            if (Focused && ShowFocusCues)
            {
                ControlPaint.DrawFocusRectangle(g, new Rectangle(1, 1, box.Width - 2, box.Height - 2));
            }
        }
    }
}
