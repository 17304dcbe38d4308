/*
 * Drives CaptureWin the way Windows Forms does, calling its protected mouse and key handlers
 * through Env.Raise with simulated drags, then checks shapes, the clipboard, saved files and
 * rendered sizes. Each test starts a quiet Host on fresh settings, whose AutoSave is on unless the
 * test turns it off. Upload tests point CaptureWin.Upload at a one-shot HttpListener on loopback
 * and inspect the multipart body it sent. The tests need a live display and, for one of them,
 * xlogo.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PSnap.Tests
{
    public class CaptureTests
    {
        /// <summary>
        /// An unusual colour, so a pixel that matches it can only come from the background form.
        /// </summary>
        static readonly Color Back = Color.FromArgb(40, 80, 120);

        [Fact]
        public void CopyGivesTheSelectionWithItsMarks()
        {
            Settings cfg = Env.NewSettings();
            using (Host host = new Host(cfg, true))
            using (Form back = new Form { BackColor = Back, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 300, 200) })
            {
                back.Show();
                // Gives the background form time to paint before the overlay grabs the screen.
                Env.Pump(() => false, 500);
                CaptureWin win = Open(host);
                // The first drag selects the region from 120,120 to 320,270, which is 200 by 150.
                // The next drag draws a rectangle inside it.
                Drag(win, 120, 120, 320, 270);
                Drag(win, 140, 140, 200, 200);
                // A click with the rectangle tool draws nothing and is dropped.
                Drag(win, 250, 250, 251, 251);
                Assert.Single(win.Shapes);
                Env.Raise(win, "OnKeyDown", new KeyEventArgs(Keys.Enter));
                Assert.True(win.IsDisposed);
                // Enter copies the selection; AutoSave from NewSettings also writes the file read
                // below.
                Assert.Equal(new Size(200, 150), Env.ClipboardSize());
                using (Bitmap saved = new Bitmap(Directory.GetFiles(cfg.SaveFolder)[0]))
                {
                    Assert.Equal(new Size(200, 150), saved.Size);
                    // Saved pixel (20,50) is screen (140,170), on the left edge of the box drawn
                    // from x 140. Pixel (120,100) is screen (240,220), outside the box but inside
                    // the background form.
                    Assert.Equal(Color.Red.ToArgb(), saved.GetPixel(20, 50).ToArgb());
                    Assert.Equal(Back.ToArgb(), saved.GetPixel(120, 100).ToArgb());
                }
            }
        }

        [Fact]
        public void ClickTakesTheWindowUnderThePointer()
        {
            Settings cfg = Env.NewSettings();
            cfg.DetectWindows = true;
            using (Host host = new Host(cfg, true))
            using (Process logo = Process.Start("xlogo", "-geometry 240x160+500+300"))
            {
                // Waits until the xlogo window is listed at exactly the geometry it was started
                // with.
                Env.Pump(() => ScreenGrab.VisibleWindows().Contains(new Rectangle(500, 300, 240, 160)));
                CaptureWin win = Open(host);
                Env.Raise(win, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 600, 380, 0));
                // With DetectWindows on, a click that does not move selects the hovered window, so
                // the render is 240 by 160.
                Drag(win, 600, 380, 600, 380);
                using (Bitmap bmp = win.Render()) Assert.Equal(new Size(240, 160), bmp.Size);
                win.Close();
                logo.Kill();
            }
        }

        [Fact]
        public void ToolsFollowTheSettingsStepsCountAndTextIsTyped()
        {
            Settings cfg = Env.NewSettings();
            // An unknown tool name must still give a rectangle, as the BoxShape assertion shows.
            cfg.LastTool = "unknown";
            using (Host host = new Host(cfg, true))
            {
                CaptureWin win = Open(host);
                Drag(win, 100, 100, 500, 400);
                Drag(win, 150, 150, 200, 200);
                Assert.IsType<BoxShape>(win.Shapes[0]);
                Env.Raise(win, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Z));
                Assert.Empty(win.Shapes);

                // The tool is changed on cfg while the overlay is open, so the overlay reads the
                // current tool at each drag.
                cfg.LastTool = "step";
                Drag(win, 150, 150, 150, 150);
                Drag(win, 200, 150, 200, 150);
                Env.Raise(win, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Z));
                // Undo removed step 2, so the next step is numbered 2 again, and the list reads 1,
                // 2.
                Drag(win, 250, 150, 250, 150);
                Assert.Equal(new[] { 1, 2 }, win.Shapes.ConvertAll(s => ((StepShape)s).N));

                cfg.LastTool = "text";
                Drag(win, 150, 250, 150, 250);
                // A carriage return becomes a newline and a backspace deletes the c, so "ab\rc\bd"
                // ends as "ab\nd". The text is Shapes[2] because the two steps come first.
                foreach (char c in "ab\rc\bd") Env.Raise(win, "OnKeyPress", new KeyPressEventArgs(c));
                TextShape text = (TextShape)win.Shapes[2];
                Assert.Equal("ab\nd", text.Text);
                // The first Escape only ends text editing; the second closes the overlay.
                Env.Raise(win, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Assert.False(text.Editing || win.IsDisposed);
                Env.Raise(win, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Assert.True(win.IsDisposed);
            }
        }

        [Fact]
        public void QuickSaveWritesTheFolderAndSaveImageFollowsTheExtension()
        {
            Settings cfg = Env.NewSettings();
            // With AutoSave off, any file in the folder must come from Ctrl+S with QuickSave on.
            // 10,10 to 90,70 gives 80 by 60.
            cfg.AutoSave = false;
            cfg.QuickSave = true;
            using (Host host = new Host(cfg, true))
            {
                CaptureWin win = Open(host);
                Drag(win, 10, 10, 90, 70);
                Env.Raise(win, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.S));
                Assert.True(win.IsDisposed);
                Assert.Equal(new Size(80, 60), Env.SavedSize(cfg.SaveFolder));
            }
            string dir = Env.NewFolder();
            using (Bitmap bmp = new Bitmap(8, 8))
            {
                // The format follows the extension regardless of case, and an extension without a
                // match, such as gif, is written as PNG.
                Assert.Equal(ImageFormat.Jpeg, Written(bmp, Path.Combine(dir, "a.JPEG")));
                Assert.Equal(ImageFormat.Bmp, Written(bmp, Path.Combine(dir, "a.bmp")));
                Assert.Equal(ImageFormat.Png, Written(bmp, Path.Combine(dir, "a.gif")));
            }
        }

        [Fact]
        public void UploadSendsKeyAndJpegAndHandsBackTheLink()
        {
            string link = null;
            // The reply carries spaces and a newline; the expected link shows Upload trims them.
            byte[] body = Serve(200, " http://127.0.0.1/a.jpg \n", url => link = CaptureWin.Upload(new Bitmap(40, 30), url, "k1"));
            Assert.Equal("http://127.0.0.1/a.jpg", link);
            // The decoding gives one character per byte, so the text indices below serve as byte
            // offsets into body.
            string text = Encoding.GetEncoding(28591).GetString(body);
            Assert.Contains("name=\"key\"\r\n\r\nk1\r\n", text);
            // 28 is the length of the searched header with its blank line, so start lands on the
            // first image byte.
            int start = text.IndexOf("Content-Type: image/jpeg\r\n\r\n") + 28;
            // The last CRLF followed by dashes opens the closing boundary, so end is just past the
            // image bytes.
            int end = text.LastIndexOf("\r\n--");
            using (Image jpeg = Image.FromStream(new MemoryStream(body, start, end - start)))
            {
                Assert.Equal(ImageFormat.Jpeg, jpeg.RawFormat);
                Assert.Equal(new Size(40, 30), jpeg.Size);
            }
        }

        [Fact]
        public void UploadErrorsSayWhatFailed()
        {
            WebException refused = Assert.Throws<WebException>(() =>
                Serve(403, "wrong key", url => CaptureWin.Upload(new Bitmap(4, 4), url, "bad")));
            // The exception message must carry both the status code and the server's reply text.
            Assert.Contains("403", refused.Message);
            Assert.Contains("wrong key", refused.Message);
            // Nothing listens on a freshly freed port, so the connection fails and that also
            // surfaces as a WebException.
            Assert.Throws<WebException>(() => CaptureWin.Upload(new Bitmap(4, 4), "http://127.0.0.1:" + FreePort() + "/upload.php", "k1"));
        }

        static CaptureWin Open(Host host)
        {
            host.RegionCapture();
            // RegionCapture only shows the overlay, so the test pumps messages until it appears
            // among the open forms.
            return Env.Open<CaptureWin>();
        }

        /// <summary>
        /// A single move between down and up; equal start and end points make a click.
        /// </summary>
        static void Drag(CaptureWin win, int x1, int y1, int x2, int y2)
        {
            Env.Raise(win, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x1, y1, 0));
            Env.Raise(win, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, x2, y2, 0));
            Env.Raise(win, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x2, y2, 0));
        }

        static ImageFormat Written(Bitmap bmp, string path)
        {
            ScreenGrab.SaveImage(bmp, path);
            using (Image img = Image.FromFile(path)) return img.RawFormat;
        }

        /// <summary>Runs the call against a listener on loopback that answers once as told, and
        /// gives back the body it was sent.</summary>
        static byte[] Serve(int status, string reply, Action<string> call)
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            using (HttpListener server = new HttpListener())
            {
                server.Prefixes.Add(prefix);
                server.Start();
                // The listener answers on a worker task while the call runs on the test thread;
                // Result waits for the captured body.
                Task<byte[]> answer = Task.Run(() =>
                {
                    HttpListenerContext ctx = server.GetContext();
                    MemoryStream body = new MemoryStream();
                    ctx.Request.InputStream.CopyTo(body);
                    ctx.Response.StatusCode = status;
                    byte[] b = Encoding.UTF8.GetBytes(reply);
                    ctx.Response.OutputStream.Write(b, 0, b.Length);
                    ctx.Response.Close();
                    return body.ToArray();
                });
                call(prefix + "upload.php");
                return answer.Result;
            }
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released at once so HttpListener
            // can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
