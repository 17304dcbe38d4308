/*
 * Runs an area-capture overlay. The whole virtual screen is frozen into one bitmap, and a
 * borderless topmost form shows it dimmed. The user picks a window or drags a rectangle, then
 * draws shapes over it. ScreenGrab does the screen copy, the window listing and the image
 * encoding. The Shape classes hold each annotation and paint it both on the overlay and into the
 * final image. Mouse and key handlers move the form through three stages: choosing the area,
 * annotating with the toolbar, and finishing by copy, save or upload, each of which renders the
 * crop with its shapes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace PSnap
{
    /// <summary>
    /// Static helpers that share no state; every bitmap they return belongs to the caller, who must
    /// dispose it.
    /// </summary>
    static class ScreenGrab
    {
        /// <summary>从虚拟屏幕指定矩形取出图像。</summary>
        public static Bitmap Grab(Rectangle r)
        {
            // Source coordinates are virtual-screen ones, which can be negative when a monitor
            // sits left of or above the primary; the copy always lands at the bitmap's origin.
            Bitmap bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bmp))
                g.CopyFromScreen(r.Left, r.Top, 0, 0, r.Size, CopyPixelOperation.SourceCopy);
            return bmp;
        }

        /// <summary>列出可见顶层窗口的矩形（跳过本进程、桌面、鼠标穿透和过小的窗口），最后附上各显示器的区域。</summary>
        public static List<Rectangle> VisibleWindows()
        {
            // The list keeps the order in which EnumWindows reports windows and then appends each
            // monitor's bounds, so a caller taking the first rectangle that contains a point
            // prefers any listed window over the monitor behind it.
            List<Rectangle> list = new List<Rectangle>();
            uint me = (uint)Process.GetCurrentProcess().Id;
            StringBuilder sb = new StringBuilder(64);
            // The callback returns true in every case, so a skipped window never stops the
            // enumeration; it fills list and reuses sb through the closure.
            Native.EnumWindowsProc cb = (h, l) =>
            {
                if (!Native.IsWindowVisible(h) || Native.IsIconic(h) || Native.IsCloaked(h)) return true;
                uint pid;
                Native.GetWindowThreadProcessId(h, out pid);
                if (pid == me) return true;
                // The builder is reset for each window so class names don't run together.
                sb.Length = 0;
                Native.GetClassName(h, sb, sb.Capacity);
                string cls = sb.ToString();
                // Progman and WorkerW are the desktop's own windows, which would cover a whole
                // monitor.
                if (cls == "Progman" || cls == "WorkerW") return true;
                const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20;
                if ((Native.GetWindowLong(h, GWL_EXSTYLE) & WS_EX_TRANSPARENT) != 0) return true;
                Rectangle b = Native.WindowBounds(h);
                // Also drops the Rectangle.Empty that WindowBounds returns when both of its
                // lookups fail.
                if (b.Width < 12 || b.Height < 12) return true;
                list.Add(b);
                return true;
            };
            Native.EnumWindows(cb, IntPtr.Zero);
            // The delegate must stay reachable until EnumWindows returns, or the garbage collector
            // could collect it while native code still calls it.
            GC.KeepAlive(cb);
            foreach (Screen s in Screen.AllScreens) list.Add(s.Bounds);
            return list;
        }

        /// <summary>抓到的位图可能带 Alpha 通道，JPEG 要求 24bpp 不透明。</summary>
        public static Bitmap ToOpaque(Bitmap src)
        {
            // SourceCopy writes the source pixels as they are instead of blending them over the
            // new bitmap; the 24 bpp target has no alpha channel to keep.
            Bitmap dst = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(dst))
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), 0, 0,
                    src.Width, src.Height, GraphicsUnit.Pixel);
            }
            return dst;
        }

        /// <summary>把图像放进剪贴板：Bitmap 格式供一般程序粘贴，另附一份 PNG 流保留透明度。</summary>
        public static void ToClipboard(Bitmap bmp)
        {
            // Both formats go on one DataObject: programs reading Bitmap get an image, and
            // programs asking for "PNG" get the encoded stream with its alpha.
            DataObject data = new DataObject();

            data.SetData(DataFormats.Bitmap, true, bmp);

            MemoryStream pngMem = new MemoryStream();
            bmp.Save(pngMem, ImageFormat.Png);
            data.SetData("PNG", false, pngMem);

            // copy: true keeps the data after this process exits; the retries cover the clipboard
            // being held open by another program.
            Clipboard.SetDataObject(data, copy: true, retryTimes: 10, retryDelay: 100);
        }

        public static void SaveImage(Bitmap bmp, string path)
        {
            // The extension alone picks the encoder. .jpg or .jpeg give JPEG at quality 92, and
            // .bmp gives BMP. Anything else, including no extension, gives PNG, so "shot.gif" is
            // written as PNG data.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".jpg" || ext == ".jpeg")
            {
                ImageCodecInfo jpeg = null;
                // The loop keeps the last encoder whose format is JPEG.
                foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
                    if (c.FormatID == ImageFormat.Jpeg.Guid) jpeg = c;
                using (EncoderParameters ep = new EncoderParameters(1))
                {
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);
                    // JPEG goes through an opaque 24 bpp copy, which is disposed as soon as it is
                    // written.
                    using (Bitmap opaque = ToOpaque(bmp))
                        opaque.Save(path, jpeg, ep);
                }
            }
            else if (ext == ".bmp")
            {
                bmp.Save(path, ImageFormat.Bmp);
            }
            else
            {
                bmp.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>以 JPEG 质量 90 写入流，先转为不透明图像。</summary>
        public static void SaveJpeg(Bitmap bmp, Stream s)
        {
            // Same path as SaveImage's JPEG branch, but at quality 90 and into a stream the caller
            // keeps open; Upload writes the request body through it.
            ImageCodecInfo jpeg = null;
            foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
                if (c.FormatID == ImageFormat.Jpeg.Guid) jpeg = c;
            using (EncoderParameters ep = new EncoderParameters(1))
            {
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                using (Bitmap opaque = ToOpaque(bmp))
                    opaque.Save(s, jpeg, ep);
            }
        }

        /// <summary>按截图目录与格式偏好保存为 PSnap_日期_时间.扩展名；目录不存在时创建它。</summary>
        public static string SaveToFolder(Bitmap bmp, Settings cfg)
        {
            // NewFilePath creates the folder and picks the name; its extension, taken from Format,
            // then makes SaveImage choose the encoder.
            string path = cfg.NewFilePath();
            SaveImage(bmp, path);
            return path;
        }
    }

    #region 标注图形

    /// <summary>
    /// Coordinates are overlay client pixels. The creator sets Color and Width after construction.
    /// Bounds is the area to repaint, so it must cover everything Draw can touch.
    /// </summary>
    abstract class Shape
    {
        public Color Color;
        public float Width;
        public abstract void Draw(Graphics g, Bitmap src);
        public abstract Rectangle Bounds { get; }
        /// <summary>
        /// Receives each pointer position during a drag; shift asks the shape to constrain it, and
        /// the base ignores both.
        /// </summary>
        public virtual void Update(Point p, bool shift) { }
        /// <summary>
        /// Shapes reporting empty are discarded when their drag or text edit ends.
        /// </summary>
        public virtual bool IsEmpty { get { return false; } }

        /// <summary>
        /// Invalidation margin: the stroke width rounded up, plus 4 for antialiasing and round
        /// caps. Width 7 gives 11.
        /// </summary>
        protected int Pad { get { return (int)Math.Ceiling(Width) + 4; } }
        /// <summary>
        /// Returns a new pen on each call, which the caller disposes; round joins and caps keep
        /// thick polylines free of sharp spurs.
        /// </summary>
        protected Pen MakePen()
        {
            return new Pen(Color, Width)
            {
                LineJoin = LineJoin.Round,
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            };
        }
        /// <summary>
        /// Orders two corner points into a rectangle of non-negative size, whichever way the drag
        /// went: (30,5) and (10,20) give X=10, Y=5, W=20, H=15.
        /// </summary>
        public static Rectangle Norm(Point a, Point b)
        {
            return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }
    }

    class BoxShape : Shape
    {
        /// <summary>
        /// A stays at the press point and B follows the pointer; Rect is recomputed from them on
        /// every use.
        /// </summary>
        public Point A, B;
        public bool Ellipse;
        public BoxShape(Point p, bool ellipse) { A = p; B = p; Ellipse = ellipse; }
        public Rectangle Rect { get { return Norm(A, B); } }
        public override void Update(Point p, bool shift)
        {
            // Shift makes a square on the longer axis and keeps the drag direction. With
            // A=(10,10), pointer (40,25) gives dx 30, dy 15 and len 30, so B=(40,40). Pointer
            // (0,30) gives B=(-10,30).
            if (shift)
            {
                int dx = p.X - A.X, dy = p.Y - A.Y;
                int len = Math.Max(Math.Abs(dx), Math.Abs(dy));
                p = new Point(A.X + (dx < 0 ? -len : len), A.Y + (dy < 0 ? -len : len));
            }
            B = p;
        }
        public override bool IsEmpty
        {
            // Empty only when both sides are under 3, so a 1 by 50 bar is kept.
            get { Rectangle r = Rect; return r.Width < 3 && r.Height < 3; }
        }
        public override Rectangle Bounds
        {
            get { Rectangle r = Rect; r.Inflate(Pad, Pad); return r; }
        }
        public override void Draw(Graphics g, Bitmap src)
        {
            using (Pen p = MakePen())
            {
                Rectangle r = Rect;
                if (Ellipse) g.DrawEllipse(p, r);
                else
                {
                    // Miter joins give the rectangle square corners; the ellipse keeps the pen's
                    // round setting.
                    p.LineJoin = LineJoin.Miter;
                    g.DrawRectangle(p, r);
                }
            }
        }
    }

    /// <summary>马赛克：把区域像素化，按区域缓存结果。</summary>
    sealed class BlurShape : BoxShape
    {
        /// <summary>
        /// Edge of one mosaic cell in pixels; the constructor raises anything below 3 to 3.
        /// </summary>
        public int Block;
        /// <summary>
        /// Pixelated copy of cacheRect, rebuilt only when that area changes, so repeated paints of
        /// a finished mosaic skip the resampling.
        /// </summary>
        Bitmap cache;
        Rectangle cacheRect;

        public BlurShape(Point p, int block) : base(p, false) { Block = Math.Max(3, block); }
        public override Rectangle Bounds
        {
            // No stroke is drawn, so a 2 pixel margin replaces Pad.
            get { Rectangle r = Rect; r.Inflate(2, 2); return r; }
        }
        public override void Draw(Graphics g, Bitmap src)
        {
            // Only the part inside the frozen image is pixelated; an area wholly outside it draws
            // nothing.
            Rectangle b = Rectangle.Intersect(Rect, new Rectangle(0, 0, src.Width, src.Height));
            if (b.Width < 1 || b.Height < 1) return;
            if (cache == null || cacheRect != b)
            {
                // Each drag step can produce a new area, so the old copy is disposed before its
                // replacement.
                if (cache != null) cache.Dispose();
                cache = Pixelate(src, b, Block);
                cacheRect = b;
            }
            g.DrawImage(cache, b, new Rectangle(0, 0, b.Width, b.Height), GraphicsUnit.Pixel);
        }
        static Bitmap Pixelate(Bitmap src, Rectangle r, int block)
        {
            // Cell counts round up so that partial cells at the right and bottom still get a
            // sample: width 25 with block 10 gives w=3.
            int w = Math.Max(1, (r.Width + block - 1) / block);
            int h = Math.Max(1, (r.Height + block - 1) / block);
            Bitmap dst = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppPArgb);
            using (ImageAttributes ia = new ImageAttributes())
            using (Bitmap small = new Bitmap(w, h, PixelFormat.Format32bppPArgb))
            {
                // TileFlipXY mirrors the image at its edges, so bilinear samples at the border
                // don't blend with transparent pixels.
                ia.SetWrapMode(WrapMode.TileFlipXY);
                using (Graphics g = Graphics.FromImage(small))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    // Shrinking the area to one pixel per cell averages each cell's colours.
                    g.DrawImage(src, new Rectangle(0, 0, w, h), r.X, r.Y, r.Width, r.Height,
                        GraphicsUnit.Pixel, ia);
                }
                using (Graphics g = Graphics.FromImage(dst))
                {
                    // Nearest-neighbour scaling turns each small pixel back into a flat block; the
                    // half-pixel offset aligns the blocks on whole multiples of block.
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    // The target is w*block wide, which can exceed dst. In the example, 30 pixels
                    // go into a 25 wide bitmap, so the last cell is cut to 5.
                    g.DrawImage(small, new Rectangle(0, 0, w * block, h * block), 0, 0, w, h,
                        GraphicsUnit.Pixel, ia);
                }
            }
            return dst;
        }
    }

    sealed class LineShape : Shape
    {
        public Point A, B;
        public bool Arrow;
        public LineShape(Point p, bool arrow) { A = p; B = p; Arrow = arrow; }
        /// <summary>
        /// Arrowhead length, never under 12 and growing with the stroke: widths 2, 4 and 7 give 12,
        /// 16 and 28.
        /// </summary>
        float Head { get { return Math.Max(12f, Width * 4); } }
        public override void Update(Point p, bool shift)
        {
            // Shift snaps the angle to the nearest multiple of 45 degrees and keeps the length.
            // With A=(0,0), pointer (100,10) has an angle of about 0.1 rad, which rounds to 0, so
            // B=(100,0).
            if (shift)
            {
                double dx = p.X - A.X, dy = p.Y - A.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                double step = Math.PI / 4;
                double ang = Math.Round(Math.Atan2(dy, dx) / step) * step;
                p = new Point(A.X + (int)Math.Round(Math.Cos(ang) * len),
                    A.Y + (int)Math.Round(Math.Sin(ang) * len));
            }
            B = p;
        }
        public override bool IsEmpty
        {
            // Empty when both axis distances are under 3 pixels.
            get { return Math.Abs(A.X - B.X) < 3 && Math.Abs(A.Y - B.Y) < 3; }
        }
        public override Rectangle Bounds
        {
            get
            {
                Rectangle r = Norm(A, B);
                // An arrowhead is wider than the stroke, so its length is added to the margin.
                int pad = Pad + (Arrow ? (int)Head : 0);
                r.Inflate(pad, pad);
                return r;
            }
        }
        public override void Draw(Graphics g, Bitmap src)
        {
            if (!Arrow)
            {
                using (Pen p = MakePen()) g.DrawLine(p, A, B);
                return;
            }
            float dx = B.X - A.X, dy = B.Y - A.Y;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            // A zero-length arrow has no direction and draws nothing.
            if (len < 1) return;
            float ux = dx / len, uy = dy / len;
            // The head is never longer than the line, so a short arrow is all head.
            float head = Math.Min(len, Head);
            float wing = head * 0.55f;
            // c is the centre of the head's base, head pixels back from the tip along the line.
            PointF c = new PointF(B.X - ux * head, B.Y - uy * head);
            if (len > head)
                using (Pen p = MakePen())
                {
                    // A flat end keeps a round cap from poking out past the triangle; the shaft
                    // runs one pixel beyond c so no gap shows before the head.
                    p.EndCap = LineCap.Flat;
                    g.DrawLine(p, A, new PointF(c.X + ux, c.Y + uy));
                }
            // Triangle with its tip at B and two corners offset from c by wing along the
            // perpendicular (-uy, ux).
            using (SolidBrush br = new SolidBrush(Color))
                g.FillPolygon(br, new[] { new PointF(B.X, B.Y),
                    new PointF(c.X - uy * wing, c.Y + ux * wing),
                    new PointF(c.X + uy * wing, c.Y - ux * wing) });
        }
    }

    sealed class PenShape : Shape
    {
        public bool Marker;
        public readonly List<Point> Pts = new List<Point>();
        /// <summary>
        /// Running bounds of all points, updated in Update so that Bounds never scans Pts.
        /// </summary>
        Rectangle box;
        public PenShape(Point p, bool marker) { Pts.Add(p); Marker = marker; box = new Rectangle(p, new Size(1, 1)); }
        public override void Update(Point p, bool shift)
        {
            Point last = Pts[Pts.Count - 1];
            int dx = p.X - last.X, dy = p.Y - last.Y;
            // Moves of under 2 pixels from the last point are ignored, which keeps the list short
            // and the curve smooth.
            if (dx * dx + dy * dy < 4) return;
            // Shift replaces the path with one straight segment from the first point to the
            // pointer; once shift is released, new points continue from that end.
            if (shift && Pts.Count >= 1)
            {
                Point a = Pts[0];
                Pts.Clear(); Pts.Add(a); Pts.Add(p);
                box = Norm(a, p);
            }
            else
            {
                Pts.Add(p);
                box = Rectangle.Union(box, new Rectangle(p, new Size(1, 1)));
            }
        }
        public override Rectangle Bounds
        {
            get { Rectangle r = box; r.Inflate(Pad, Pad); return r; }
        }
        public override void Draw(Graphics g, Bitmap src)
        {
            // The marker colour has alpha 105 of 255, so the image shows through.
            Color c = Marker ? Color.FromArgb(105, Color) : Color;
            // A click without movement leaves one point, which is drawn as a dot as wide as the
            // stroke.
            if (Pts.Count == 1)
            {
                using (SolidBrush br = new SolidBrush(c))
                    g.FillEllipse(br, Pts[0].X - Width / 2f, Pts[0].Y - Width / 2f, Width, Width);
                return;
            }
            using (Pen p = MakePen())
            {
                p.Color = c;
                Point[] arr = Pts.ToArray();
                // Three or more points get a cardinal spline of tension 0.5 through them; two
                // points give a straight line.
                if (arr.Length > 2) g.DrawCurve(p, arr, 0.5f);
                else g.DrawLines(p, arr);
            }
        }
    }

    #endregion

    /// <summary>区域截图遮罩：在冻结的全屏画面上框选区域、标注，再复制、保存或分享。</summary>
    class CaptureWin : Form
    {
        /// <summary>
        /// Names stored in Settings.LastTool; a name's index is also its toolbar button index.
        /// </summary>
        static readonly string[] Tools = { "rect", "ellipse", "arrow", "line", "pen", "marker", "blur", "step", "text" };
        /// <summary>
        /// Button text: the nine tools, then the five actions in the order of the actions array.
        /// </summary>
        static readonly string[] Labels = { "Rect", "Ellipse", "Arrow", "Line", "Pen", "Marker", "Mosaic", "Step", "Text",
            "Undo", "Save", "Share", "Copy", "Close" };
        /// <summary>
        /// Eight colours, matching the 0..7 range that Settings.Load allows for ColorIndex.
        /// </summary>
        static readonly Color[] Palette = { Color.Red, Color.Orange, Color.Yellow, Color.LimeGreen,
            Color.DeepSkyBlue, Color.Blue, Color.Magenta, Color.White };
        // Per size level 0..2: stroke width, mosaic block, step radius and text height in pixels.
        static readonly float[] Widths = { 2f, 4f, 7f }, Radii = { 10f, 14f, 19f }, TextPx = { 16f, 22f, 30f };
        static readonly int[] Blocks = { 6, 10, 16 };
        // Toolbar buttons in order: the tools, the colours, the sizes, then the actions.
        const int ColorAt = 9, SizeAt = 17, ActionAt = 20;

        readonly Host host;
        readonly Settings cfg;
        /// <summary>
        /// The whole virtual screen as it was when the constructor ran; painting and Render read
        /// from it, and OnFormClosed disposes it.
        /// </summary>
        readonly Bitmap shot;
        /// <summary>
        /// Virtual-screen bounds; subtracting its origin turns screen coordinates into the form's
        /// client coordinates.
        /// </summary>
        readonly Rectangle screen;
        readonly List<Rectangle> windows = new List<Rectangle>();
        /// <summary>
        /// Annotations in drawing order: later ones paint over earlier ones, and Undo removes the
        /// last.
        /// </summary>
        internal readonly List<Shape> Shapes = new List<Shape>();
        /// <summary>
        /// 25 slots: tools 0-8, colours 9-16, sizes 17-19 and actions 20-24. PlaceBar gives them
        /// positions once an area is chosen.
        /// </summary>
        readonly Rectangle[] buttons = new Rectangle[ActionAt + 5];
        readonly Action[] actions;
        /// <summary>
        /// Blinks the caret of the text being typed; it runs only while editing is set.
        /// </summary>
        readonly Timer caret = new Timer { Interval = 500 };
        /// <summary>
        /// sel is the chosen area (empty until chosen), hover is the window under the pointer
        /// before that, and bar is the toolbar; all are in client coordinates.
        /// </summary>
        Rectangle sel, hover, bar;
        Point down, mouse;
        bool selecting;
        /// <summary>
        /// drawing is the shape being dragged and is null between drags; editing is a text shape
        /// still taking keys.
        /// </summary>
        Shape drawing;
        TextShape editing;

        public CaptureWin(Host host)
        {
            this.host = host;
            cfg = host.Cfg;
            screen = SystemInformation.VirtualScreen;
            // Grabbed before the form is shown, so the overlay never appears in its own image.
            shot = ScreenGrab.Grab(screen);
            if (cfg.DetectWindows)
                foreach (Rectangle r in ScreenGrab.VisibleWindows())
                    windows.Add(new Rectangle(r.X - screen.X, r.Y - screen.Y, r.Width, r.Height));
            // The starting pointer position puts the magnifier in place before the first mouse
            // move.
            mouse = new Point(Cursor.Position.X - screen.X, Cursor.Position.Y - screen.Y);
            // Same order as the last five Labels and as buttons 20 to 24.
            actions = new Action[] { Undo, Save, Share, Copy, Close };
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = screen;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
            caret.Tick += (s, e) =>
            {
                if (editing == null) return;
                editing.CaretOn = !editing.CaretOn;
                // Each blink repaints only the text's bounds.
                Invalidate(editing.Bounds);
            };
        }

        /// <summary>
        /// A LastTool value not found in Tools gives index -1, which becomes 0, the rectangle tool.
        /// </summary>
        int Tool { get { return Math.Max(0, Array.IndexOf(Tools, cfg.LastTool)); } }

        /// <summary>结果图：从冻结画面裁出选区，再把所有标注画在上面。</summary>
        public Bitmap Render()
        {
            // 24 bpp, since GDI text drawn into a 32 bpp bitmap leaves its pixels transparent.
            Bitmap bmp = new Bitmap(sel.Width, sel.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // Copies the selected part of the frozen image to the new bitmap's origin.
                g.DrawImage(shot, new Rectangle(0, 0, sel.Width, sel.Height), sel, GraphicsUnit.Pixel);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Shapes hold client coordinates, so the transform shifts them by the selection's
                // corner: with sel at (100,50), a point at (300,200) lands at (200,150).
                g.TranslateTransform(-sel.X, -sel.Y);
                // Shapes draw against shot, so a mosaic samples the original pixels rather than
                // the shapes beneath it.
                foreach (Shape s in Shapes) s.Draw(g, shot);
            }
            return bmp;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // After a hotkey another program has the focus; the overlay takes it for its keys.
            Native.SetForegroundWindow(Handle);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                Close();
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            // Buttons exist only once an area is chosen, so before that a left press can only
            // start a selection.
            int b = sel.IsEmpty ? -1 : Array.FindIndex(buttons, r => r.Contains(e.Location));
            // The branches run in priority order: a toolbar button, then ending a text edit (that
            // click does nothing else), then starting a selection, then a new shape inside the
            // area. A click outside the area with no edit running is ignored.
            if (b >= 0) Press(b);
            else if (editing != null) EndEdit();
            else if (sel.IsEmpty)
            {
                selecting = true;
                down = e.Location;
            }
            else if (sel.Contains(e.Location))
            {
                Shape s = NewShape(e.Location);
                Shapes.Add(s);
                editing = s as TextShape;
                // A text shape gets typed keys through OnKeyPress and a blinking caret instead of
                // following the drag.
                if (editing != null) caret.Start();
                // A step is placed by the click alone; the other shapes follow the drag.
                else if (!(s is StepShape)) drawing = s;
                Invalidate(s.Bounds);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            mouse = e.Location;
            if (drawing != null)
            {
                // Both old and new bounds are repainted, so a shape that shrinks leaves no trace.
                Rectangle before = drawing.Bounds;
                drawing.Update(mouse, (ModifierKeys & Keys.Shift) != 0);
                Invalidate(Rectangle.Union(before, drawing.Bounds));
                return;
            }
            // A move of under 3 pixels is still a click, which takes the highlighted window.
            if (selecting && (Math.Abs(mouse.X - down.X) > 2 || Math.Abs(mouse.Y - down.Y) > 2))
                sel = Shape.Norm(down, mouse);
            // The highlight follows the pointer only until an area is chosen; Find gives an empty
            // rectangle when no entry contains the pointer.
            if (sel.IsEmpty) hover = windows.Find(r => r.Contains(mouse));
            // Full repaints happen only while choosing, when the dimming, the highlight and the
            // magnifier all move with the pointer.
            if (selecting || sel.IsEmpty) Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (selecting)
            {
                selecting = false;
                // A press without a drag leaves sel empty, so it takes the highlighted window, cut
                // to the form. With window detection off the list is empty, sel stays empty and
                // the next press starts over.
                if (sel.IsEmpty) sel = Rectangle.Intersect(hover, ClientRectangle);
                PlaceBar();
                Invalidate();
            }
            else if (drawing != null)
            {
                drawing.Update(e.Location, (ModifierKeys & Keys.Shift) != 0);
                // A shape too small to see, such as one from a bare click, is dropped.
                if (drawing.IsEmpty) Shapes.Remove(drawing);
                Invalidate(drawing.Bounds);
                drawing = null;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // While typing, only Escape is handled here: it ends the text and leaves the overlay
            // open. Otherwise Escape closes the overlay, and Enter, Ctrl+C, Ctrl+S and Ctrl+Z work
            // only once an area is chosen.
            if (editing != null)
            {
                if (e.KeyCode == Keys.Escape) EndEdit();
            }
            else if (e.KeyCode == Keys.Escape) Close();
            else if (sel.IsEmpty) return;
            else if (e.KeyCode == Keys.Enter || e.KeyData == (Keys.Control | Keys.C)) Copy();
            else if (e.KeyData == (Keys.Control | Keys.S)) Save();
            else if (e.KeyData == (Keys.Control | Keys.Z)) Undo();
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (editing == null) return;
            Rectangle before = editing.Bounds;
            string t = editing.Text;
            // Backspace drops the last character and leaves empty text unchanged. Enter adds a
            // line break. Other control characters, such as Ctrl+letter codes, are ignored.
            if (e.KeyChar == '\b') editing.Text = t.Length > 0 ? t.Substring(0, t.Length - 1) : t;
            else if (e.KeyChar == '\r') editing.Text = t + "\n";
            else if (!char.IsControl(e.KeyChar)) editing.Text = t + e.KeyChar;
            // The union covers text that got shorter as well as longer.
            Invalidate(Rectangle.Union(before, editing.Bounds));
        }

        Shape NewShape(Point p)
        {
            // The size level indexes the three-entry tables. Settings.Load clamps it to 0..2 and
            // ColorIndex to 0..7, matching the table and Palette lengths.
            int z = cfg.SizeLevel;
            Shape s;
            switch (Tools[Tool])
            {
                case "ellipse": s = new BoxShape(p, true); break;
                case "arrow": s = new LineShape(p, true); break;
                case "line": s = new LineShape(p, false); break;
                case "pen": s = new PenShape(p, false); break;
                case "marker": s = new PenShape(p, true); break;
                case "blur": s = new BlurShape(p, Blocks[z]); break;
                // N gets one more than the number of StepShape entries already in Shapes: with two
                // placed, the new one gets 3.
                case "step": s = new StepShape { C = p, N = Shapes.FindAll(x => x is StepShape).Count + 1, R = Radii[z] }; break;
                case "text": s = new TextShape { P = p, Px = TextPx[z], Editing = true }; break;
                // Covers "rect" and any other name.
                default: s = new BoxShape(p, false); break;
            }
            s.Color = Palette[cfg.ColorIndex];
            s.Width = Widths[z];
            return s;
        }

        void EndEdit()
        {
            // Returns at once when nothing is being edited, so callers run it unconditionally.
            if (editing == null) return;
            caret.Stop();
            editing.Editing = false;
            // Repainted while editing still points to the shape, so its caret and text vanish from
            // the screen even when it is removed next.
            Invalidate(editing.Bounds);
            if (editing.IsEmpty) Shapes.Remove(editing);
            editing = null;
        }

        void Press(int b)
        {
            // Any button click first finishes the text being typed.
            EndEdit();
            if (b >= ActionAt)
            {
                actions[b - ActionAt]();
                return;
            }
            // Button 18 sets size level 1, button 12 sets colour 3 (LimeGreen), and button 4 picks
            // "pen".
            if (b >= SizeAt) cfg.SizeLevel = b - SizeAt;
            else if (b >= ColorAt) cfg.ColorIndex = b - ColorAt;
            else cfg.LastTool = Tools[b];
            // Saved at once so that the next capture starts with the same choices.
            cfg.Save();
            Invalidate(bar);
        }

        void Undo()
        {
            // Ending the edit first removes an empty text before the last remaining shape is
            // undone.
            EndEdit();
            if (Shapes.Count == 0) return;
            Invalidate(Shapes[Shapes.Count - 1].Bounds);
            Shapes.RemoveAt(Shapes.Count - 1);
        }

        void Copy()
        {
            // The rendered bitmap goes to host.Output and is not disposed here.
            host.Output(Render());
            Close();
        }

        void Save()
        {
            using (Bitmap bmp = Render())
            {
                // QuickSave writes straight to the capture folder under an automatic name;
                // otherwise a dialog offers that same folder and name.
                if (cfg.QuickSave) ScreenGrab.SaveToFolder(bmp, cfg);
                else using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    string path = cfg.NewFilePath();
                    dlg.InitialDirectory = Path.GetDirectoryName(path);
                    dlg.FileName = Path.GetFileName(path);
                    dlg.Filter = "PNG|*.png|JPEG|*.jpg;*.jpeg|BMP|*.bmp";
                    // The filter index is 1-based, so 2 selects JPEG when that is the saved
                    // format.
                    dlg.FilterIndex = cfg.Format == "jpg" ? 2 : 1;
                    // Cancelling leaves the overlay open with its shapes intact.
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // The extension of the chosen name decides the format, not the filter.
                    ScreenGrab.SaveImage(bmp, dlg.FileName);
                }
            }
            Close();
        }

        void Share()
        {
            string link;
            try
            {
                // Any failure, from rendering to the network, lands in the catch.
                using (Bitmap bmp = Render()) link = Upload(bmp, cfg.ShareUrl, cfg.ShareKey);
            }
            catch (Exception ex)
            {
                // The overlay stays open, so the shot can still be copied or saved.
                MessageBox.Show(this, "Share failed: " + ex.Message, "PSnap", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The server's reply text is taken as the link and put on the clipboard.
            Clipboard.SetText(link);
            host.Balloon(link);
            Close();
        }

        /// <summary>以 multipart/form-data 上传 JPEG（字段 key 与 file），返回服务器回复的链接。</summary>
        public static string Upload(Bitmap bmp, string url, string key)
        {
            // Built from the current tick count in hex, so it differs between uploads.
            string boundary = "PSnap" + DateTime.Now.Ticks.ToString("x");
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            // Body: the key field, then the file part header, then raw JPEG bytes, then the
            // closing boundary.
            using (Stream s = req.GetRequestStream())
            {
                WriteText(s, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"key\"\r\n\r\n" + key
                    + "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"shot.jpg\""
                    + "\r\nContent-Type: image/jpeg\r\n\r\n");
                // The JPEG is encoded straight into the request stream with no buffer.
                ScreenGrab.SaveJpeg(bmp, s);
                WriteText(s, "\r\n--" + boundary + "--\r\n");
            }
            // WebExceptions without a response, such as connection failures, pass on unchanged.
            try
            {
                using (WebResponse resp = req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream()))
                    return r.ReadToEnd().Trim();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // An error reply's body says why, such as a refused key.
                using (HttpWebResponse resp = (HttpWebResponse)ex.Response)
                using (StreamReader r = new StreamReader(resp.GetResponseStream()))
                    throw new WebException((int)resp.StatusCode + " " + resp.StatusDescription + ": " + r.ReadToEnd().Trim());
            }
        }

        static void WriteText(Stream s, string text)
        {
            // UTF8.GetBytes adds no byte order mark, so the body starts exactly with the boundary
            // text.
            byte[] b = Encoding.UTF8.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        void PlaceBar()
        {
            // Nine tools and five actions at 48 pixels plus eleven colour and size buttons at 22
            // make x=914.
            int x = 0;
            for (int i = 0; i < buttons.Length; i++)
            {
                // Rectangles are laid out from (0,0) first and shifted to the bar's final position
                // afterwards.
                int w = i >= ColorAt && i < ActionAt ? 22 : 48;
                buttons[i] = new Rectangle(x, 0, w, 24);
                x += w;
            }
            // Below the selection, right-aligned; above it when there is no room, else inside it.
            Point at = new Point(Math.Max(0, Math.Min(sel.Right - x, ClientSize.Width - x)), sel.Bottom + 6);
            // Below the area does not fit when sel.Bottom is 1070 on a 1080 high screen: 1076+24 >
            // 1080, so the bar moves 30 above the top.
            if (at.Y + 24 > ClientSize.Height) at.Y = sel.Top - 30;
            // When the area spans nearly the full height, Top-30 is negative, so the bar sits
            // inside the area, 30 above its bottom.
            if (at.Y < 0) at.Y = sel.Bottom - 30;
            for (int i = 0; i < buttons.Length; i++) buttons[i].Offset(at);
            bar = new Rectangle(at, new Size(x, 24));
        }

        /// <summary>
        /// OnPaint covers the whole client area with shot, so skipping the background erase avoids
        /// a flash between erase and draw.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.DrawImage(shot, 0, 0, shot.Width, shot.Height);
            Rectangle lit = sel.IsEmpty ? hover : sel;
            // Everything but the lit area gets a black layer at alpha 120.
            using (Region dim = new Region(ClientRectangle))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
            {
                dim.Exclude(lit);
                g.FillRegion(b, dim);
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Shapes are clipped to the area, as in Render, which crops to it.
            g.SetClip(sel);
            foreach (Shape s in Shapes) s.Draw(g, shot);
            g.ResetClip();
            g.SmoothingMode = SmoothingMode.None;
            if (!lit.IsEmpty)
                using (Pen p = new Pen(Color.DeepSkyBlue, 2f)) g.DrawRectangle(p, lit);
            // The toolbar shows only after the area is fixed, and the magnifier only while it is
            // still being chosen.
            if (!sel.IsEmpty && !selecting) DrawBar(g);
            if (cfg.Magnifier && (sel.IsEmpty || selecting)) DrawMagnifier(g);
        }

        void DrawBar(Graphics g)
        {
            g.FillRectangle(Brushes.WhiteSmoke, bar);
            for (int i = 0; i < buttons.Length; i++)
            {
                // Tools 0-8 use Labels 0-8 and actions 20-24 use Labels 9-13, so button 22 shows
                // Share.
                Rectangle r = buttons[i];
                // Highlights the current tool, colour and size.
                if (i == Tool || i == ColorAt + cfg.ColorIndex || i == SizeAt + cfg.SizeLevel)
                    g.FillRectangle(Brushes.LightSkyBlue, r);
                if (i >= SizeAt && i < ActionAt)
                {
                    // The size buttons show dots of 4, 8 and 12 pixels.
                    int d = 4 + (i - SizeAt) * 4;
                    g.FillEllipse(Brushes.Black, r.X + (r.Width - d) / 2, r.Y + (r.Height - d) / 2, d, d);
                }
                else if (i >= ColorAt && i < SizeAt)
                    using (SolidBrush b = new SolidBrush(Palette[i - ColorAt]))
                        g.FillRectangle(b, r.X + 4, r.Y + 5, r.Width - 8, r.Height - 10);
                else
                    TextRenderer.DrawText(g, Labels[i < ColorAt ? i : i - ActionAt + ColorAt], Font, r, Color.Black);
            }
        }

        void DrawMagnifier(Graphics g)
        {
            // 15 pixels around the pointer, eight times larger, with the position and colour below.
            const int n = 15, zoom = 8;
            // A 120 by 120 zoom area plus 36 pixels for two text lines, placed 20 pixels down and
            // right of the pointer.
            Rectangle box = new Rectangle(mouse.X + 20, mouse.Y + 20, n * zoom, n * zoom + 36);
            // Near the right or bottom edge, the box flips to the other side of the pointer.
            if (box.Right > ClientSize.Width) box.X = mouse.X - 20 - box.Width;
            if (box.Bottom > ClientSize.Height) box.Y = mouse.Y - 20 - box.Height;
            g.FillRectangle(Brushes.Black, box);
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(shot, new Rectangle(box.X, box.Y, n * zoom, n * zoom),
                new Rectangle(mouse.X - n / 2, mouse.Y - n / 2, n, n), GraphicsUnit.Pixel);
            g.PixelOffsetMode = PixelOffsetMode.Default;
            // Outlines the centre pixel, 7*8 = 56 pixels from the box corner.
            g.DrawRectangle(Pens.Red, box.X + n / 2 * zoom, box.Y + n / 2 * zoom, zoom, zoom);
            // Clamped so that a pointer on the last row or column reads inside the bitmap.
            Color c = shot.GetPixel(Math.Min(mouse.X, shot.Width - 1), Math.Min(mouse.Y, shot.Height - 1));
            // Shows screen coordinates and the RGB part of the colour, with alpha masked off.
            TextRenderer.DrawText(g, (mouse.X + screen.X) + ", " + (mouse.Y + screen.Y) + "\n#" + (c.ToArgb() & 0xFFFFFF).ToString("X6"),
                Font, new Point(box.X + 4, box.Y + n * zoom + 3), Color.White);
            g.DrawRectangle(Pens.White, box);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Both belong to the form; shot was grabbed in the constructor.
            caret.Dispose();
            shot.Dispose();
            base.OnFormClosed(e);
        }
    }
}
