using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PSnap.Tests
{
    /// <summary>What the tests share: a settings folder of their own, a message pump and xdotool.</summary>
    static class Env
    {
        static Env()
        {
            // Mono reads ApplicationData from XDG_CONFIG_HOME, so settings.ini stays out of the user's.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "psnap-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static Settings NewSettings()
        {
            return new Settings { SaveFolder = NewFolder(), AutoSave = true, Magnifier = false, DetectWindows = false };
        }

        /// <summary>Runs the message loop until the condition holds or the time is up.</summary>
        public static bool Pump(Func<bool> done, int ms = 10000)
        {
            Stopwatch w = Stopwatch.StartNew();
            while (!done() && w.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        public static void Run(string program, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false }))
                while (!p.HasExited) Pump(() => p.HasExited);
        }

        public static Size SavedSize(string folder)
        {
            Assert.True(Pump(() => Directory.GetFiles(folder).Length > 0));
            using (Image img = Image.FromFile(Directory.GetFiles(folder)[0])) return img.Size;
        }

        /// <summary>Mono hands back the clipboard's PNG stream, though not its bitmap.</summary>
        public static Size ClipboardSize()
        {
            MemoryStream png = (MemoryStream)Clipboard.GetData("PNG");
            png.Position = 0;
            using (Image img = Image.FromStream(png)) return img.Size;
        }

        public static T Open<T>() where T : Form
        {
            T found = null;
            Pump(() => (found = FindOpen<T>()) != null);
            return found;
        }

        public static T FindOpen<T>() where T : Form
        {
            foreach (Form f in Application.OpenForms)
                if (f is T && !f.IsDisposed) return (T)f;
            return null;
        }

        /// <summary>Calls a protected event method such as OnMouseDown, as Windows Forms does.</summary>
        public static void Raise(Control c, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null,
                new[] { e.GetType() }, null).Invoke(c, new object[] { e });
        }
    }
}
