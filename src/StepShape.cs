using System;
using System.Drawing;
using System.Windows.Forms;

namespace PSnap
{
    /// <summary>
    /// Step “badge” — a filled numbered circle with a light outline, used to
    /// mark numbered steps on a capture.
    /// </summary>
    sealed class StepShape : Shape
    {
        public Point C;
        public int N;
        public float R;

        public override Rectangle Bounds
        {
            get
            {
                // The extra 3 px covers the outline pen, which is drawn centred on the circle edge
                // and is at least 1.5 px wide. For example, R = 10.2 gives r = 14 and a 28 px
                // square.
                int r = (int)Math.Ceiling(R) + 3;
                return new Rectangle(C.X - r, C.Y - r, r * 2, r * 2);
            }
        }

        public override void Draw(Graphics g, Bitmap src)
        {
            using (SolidBrush b = new SolidBrush(Color))
                g.FillEllipse(b, C.X - R, C.Y - R, R * 2f, R * 2f);
            // The outline width scales with the radius but never drops below 1.5 px. At R = 16 it
            // is 2 px.
            using (Pen p = new Pen(Color.FromArgb(220, 255, 255, 255), Math.Max(1.5f, R / 8f)))
                g.DrawEllipse(p, C.X - R, C.Y - R, R * 2f, R * 2f);
            // Auto-contrast ink color: black on light fills, white on dark fills.
            bool light = Color.GetBrightness() > 0.6f;
            using (Font f = new Font("Segoe UI", R * 1.05f, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                // The text box is the circle's square, one pixel larger to absorb truncation, so
                // centring the number centres it in the circle.
                Rectangle tr = new Rectangle((int)(C.X - R), (int)(C.Y - R), (int)(R * 2f) + 1, (int)(R * 2f) + 1);
                TextRenderer.DrawText(g, N.ToString(), f, tr, light ? Color.Black : Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform);
            }
        }
    }
}
