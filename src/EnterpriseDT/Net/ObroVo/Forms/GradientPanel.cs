/*
 * Fills the panel's background with a linear gradient between two colours in a chosen direction.
 * Setting either colour or the direction invalidates the control, so the next paint uses the new
 * value.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EnterpriseDT.Net.ObroVo.Forms
{
    /// <summary>
    /// A panel whose background blends from Color1 to Color2.
    /// </summary>
    public class GradientPanel : Panel
    {
        private Color color1 = SystemColors.Window;
        private Color color2 = SystemColors.Control;
        private LinearGradientMode mode = LinearGradientMode.Vertical;

        public GradientPanel()
        {
            // ResizeRedraw repaints the whole panel on every resize, because the gradient is
            // stretched over the full client area. Double buffering keeps that refill from
            // flickering.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public Color Color1
        {
            get { return color1; }
            set { color1 = value; Invalidate(); }
        }

        public Color Color2
        {
            get { return color2; }
            set { color2 = value; Invalidate(); }
        }

        public LinearGradientMode Mode
        {
            get { return mode; }
            set { mode = value; Invalidate(); }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // An empty client area returns early, since a LinearGradientBrush cannot be built from
            // a zero-width or zero-height rectangle.
            if (ClientRectangle.Width <= 0 || ClientRectangle.Height <= 0) return;
            using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, color1, color2, mode))
            {
                e.Graphics.FillRectangle(brush, ClientRectangle);
            }
        }
    }
}
