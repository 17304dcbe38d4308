using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PSnap
{
    /// <summary>
    /// A text annotation — a bold single/multi-line stamp at a click point,
    /// drawn with <see cref="TextRenderer"/>. <see cref="Editing"/> + <see cref="CaretOn"/>
    /// drive the editing UI: when editing, the text gets a blinking caret and a
    /// dashed editing rectangle.
    /// </summary>
    sealed class TextShape : Shape
    {
        public Point P;
        public string Text = "";
        public bool Editing;
        public bool CaretOn;

        const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding
            | TextFormatFlags.PreserveGraphicsClipping
            | TextFormatFlags.PreserveGraphicsTranslateTransform;

        float px;
        Font font;

        /// <summary>Font size in pixels; changing it drops the cached font.</summary>
        public float Px
        {
            get { return px; }
            set
            {
                // The cached font is rebuilt only on a real size change. It is disposed here
                // because nothing else owns it.
                if (value != px)
                {
                    px = value;
                    if (font != null)
                    {
                        font.Dispose();
                        font = null;
                    }
                }
            }
        }

        public Font Font
        {
            get
            {
                if (font == null)
                    font = new Font("Segoe UI", px, FontStyle.Bold, GraphicsUnit.Pixel);
                return font;
            }
        }

        int LineHeight { get { return Font.Height; } }

        Size Measure()
        {
            // Splitting on '\n' keeps a trailing empty line, so a fresh line after Enter still
            // adds height and takes the caret.
            string[] lines = Text.Split('\n');
            int w = 0;
            foreach (string l in lines)
                if (l.Length > 0)
                    w = Math.Max(w, TextRenderer.MeasureText(l, Font,
                        new Size(int.MaxValue, int.MaxValue), Flags).Width);
            // The width never falls below 0.6 em, so empty text still gives a visible box. At px =
            // 20 that is 12 px wide.
            return new Size(Math.Max(w, (int)(px * 0.6f)), lines.Length * LineHeight);
        }

        public override bool IsEmpty { get { return Text.Trim().Length == 0; } }

        public override Rectangle Bounds
        {
            get
            {
                // +8 all round plus 4 of trailing-advance headroom.
                Rectangle b = new Rectangle(P, Measure());
                b.Inflate(8, 8);
                b.Width += 4;
                return b;
            }
        }

        public override void Draw(Graphics g, Bitmap src)
        {
            string[] lines = Text.Split('\n');
            int lh = LineHeight;
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].Length > 0)
                    TextRenderer.DrawText(g, lines[i], Font,
                        new Point(P.X, P.Y + i * lh), Color, Flags);

            if (!Editing)
                return;

            // Editing adornments: a dashed rectangle around the measured text
            // box and a vertical caret at the end of the last line while the
            // blink phase is "on".
            Size sz = Measure();
            using (Pen dash = new Pen(Color.FromArgb(200, 255, 255, 255), 1f))
            {
                dash.DashStyle = DashStyle.Dash;
                // The box spans from P - (4, 3) to P + (size + 6, size + 2), which lies inside
                // Bounds.
                g.DrawRectangle(dash, P.X - 4, P.Y - 3, sz.Width + 10, sz.Height + 5);
            }
            if (CaretOn)
            {
                string last = lines[lines.Length - 1];
                // The caret sits 1 px past the measured end of the last line. NoPadding keeps this
                // measurement matched to where the drawn text ends.
                int x = P.X + (last.Length > 0
                    ? TextRenderer.MeasureText(last, Font, new Size(int.MaxValue, int.MaxValue), Flags).Width
                    : 0) + 1;
                int y = P.Y + (lines.Length - 1) * lh;
                using (Pen caret = new Pen(Color, Math.Max(1.5f, px / 14f)))
                    g.DrawLine(caret, x, y + 2, x, y + lh - 2);
            }
        }
    }
}
