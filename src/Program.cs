/*
 * Runs PSnap as a single tray instance. Main looks for a window with the host caption; when it
 * finds one it broadcasts a registered message, unless started with /tray, and exits. Otherwise it
 * runs a hidden Host form until Exit. Host binds the three capture jobs to hotkeys through
 * RegisterHotKey and catches any key that registration refuses with a low-level keyboard hook. The
 * menu, hotkeys, hook and second-start message all end in the same jobs array, and every capture
 * leaves through Output.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PSnap
{
    static class Program
    {
        /// <summary>宿主窗口的标题：第二次启动靠它找到正在运行的实例。</summary>
        public const string HostCaption = "PSnap host";

        [STAThread]
        static void Main(string[] args)
        {
            // /tray is the start with Windows (Settings.StartupEnabled): quiet, and it never
            // asks a running copy for a capture.
            bool tray = Array.IndexOf(args, "/tray") >= 0;
            // A window with this caption exists only while a Host is alive, so finding one means
            // another copy is running.
            if (Native.FindWindow(null, HostCaption) != IntPtr.Zero)
            {
                // HWND_BROADCAST sends the message to every top-level window, and the running Host
                // picks it out in WndProc.
                if (!tray) Native.PostMessage(Native.HWND_BROADCAST, Host.CaptureMessage, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Disposing the Host after Application.Run returns unregisters the hotkeys, removes
            // the hook and takes the tray icon down.
            using (new Host(Settings.Load(), tray))
                Application.Run();
        }
    }

    /// <summary>托盘宿主：隐藏窗口接收热键与第二次启动的消息，托盘菜单启动各项截图。</summary>
    sealed class Host : Form
    {
        /// <summary>
        /// RegisterWindowMessage returns the same id in every process for the same string, so a
        /// second start and the running Host agree on it without sharing memory.
        /// </summary>
        public static readonly uint CaptureMessage = Native.RegisterWindowMessage("PSnap.RegionCapture");
        const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
        /// <summary>三项截图的名称，托盘菜单与设置对话框共用，顺序同 jobs。</summary>
        public static readonly string[] JobNames = { "Region capture", "Full screen", "Window" };

        /// <summary>
        /// SettingsWin writes into this same object, so RegisterKeys after the dialog closes reads
        /// the new keys straight from it.
        /// </summary>
        public readonly Settings Cfg;
        readonly NotifyIcon tray;
        readonly ToolStripMenuItem[] jobItems;
        readonly Action[] jobs;
        // Keys that RegisterHotKey refused, caught by the keyboard hook instead.
        readonly bool[] hooked = new bool[3];
        /// <summary>
        /// Held in a field so the delegate handed to SetWindowsHookEx cannot be garbage collected
        /// while the native hook still calls it.
        /// </summary>
        readonly Native.LowLevelProc hookProc;
        /// <summary>
        /// IntPtr.Zero means no hook is installed; RegisterKeys installs one only when this is
        /// zero.
        /// </summary>
        IntPtr hook;
        CaptureWin capture;
        SettingsWin settings;

        public Host(Settings cfg, bool quiet)
        {
            Cfg = cfg;
            Text = Program.HostCaption;
            ShowInTaskbar = false;
            // Must be set before RegisterKeys, which may pass it to SetWindowsHookEx.
            hookProc = OnKey;
            jobs = new Action[] { RegionCapture, FullScreen, Window };
            ContextMenuStrip menu = new ContextMenuStrip();
            jobItems = Array.ConvertAll(JobNames, name => new ToolStripMenuItem(name));
            for (int i = 0; i < jobs.Length; i++)
            {
                // Copied to a local because a for loop shares one i across iterations, so a lambda
                // capturing i would run the wrong job.
                Action job = jobs[i];
                jobItems[i].Click += (s, e) => job();
                menu.Items.Add(jobItems[i]);
            }
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Settings...", null, (s, e) => OpenSettings());
            menu.Items.Add("Exit", null, (s, e) => Application.Exit());
            tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "PSnap", ContextMenuStrip = menu, Visible = true };
            // The form is never shown, but RegisterHotKey needs its handle and FindWindow needs
            // the window to exist.
            CreateHandle();
            RegisterKeys();
            if (!quiet)
                tray.ShowBalloonTip(5000, "PSnap", "PSnap is running. Press " + Settings.KeyName(cfg.RegionKey) + " to capture a region.", ToolTipIcon.Info);
        }

        /// <summary>
        /// A fresh array read from Cfg on each call, so its order matches jobs and JobNames and
        /// hotkey id i + 1 is always jobs[i].
        /// </summary>
        Keys[] HotKeys { get { return new[] { Cfg.RegionKey, Cfg.FullKey, Cfg.WindowKey }; } }

        /// <summary>
        /// Example: Ctrl + PrtSc becomes MOD_NOREPEAT | MOD_CONTROL with the PrintScreen key code
        /// and id 2. If Windows refuses it, hooked[1] is set and OnKey handles that key.
        /// </summary>
        void RegisterKeys()
        {
            Keys[] keys = HotKeys;
            for (int i = 0; i < keys.Length; i++)
            {
                jobItems[i].ShortcutKeyDisplayString = Settings.KeyName(keys[i]);
                hooked[i] = false;
                // A combination with no key code, such as None or a modifier alone, is neither
                // registered nor hooked.
                if ((keys[i] & Keys.KeyCode) == Keys.None) continue;
                int mods = Native.MOD_NOREPEAT | ((keys[i] & Keys.Control) != 0 ? Native.MOD_CONTROL : 0)
                    | ((keys[i] & Keys.Shift) != 0 ? Native.MOD_SHIFT : 0) | ((keys[i] & Keys.Alt) != 0 ? Native.MOD_ALT : 0);
                hooked[i] = !Native.RegisterHotKey(Handle, i + 1, mods, (int)(keys[i] & Keys.KeyCode));
            }
            // At most one hook is installed, and only when some key needs it.
            if (Array.IndexOf(hooked, true) >= 0 && hook == IntPtr.Zero)
                hook = Native.SetWindowsHookEx(WH_KEYBOARD_LL, hookProc, Native.GetModuleHandle(null), 0);
        }

        void UnregisterKeys()
        {
            // Ids 1 to 3 are released whether or not they were registered.
            for (int i = 0; i < jobs.Length; i++) Native.UnregisterHotKey(Handle, i + 1);
            if (hook != IntPtr.Zero) Native.UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }

        /// <summary>
        /// Example: Ctrl held while PrtSc goes down gives PrintScreen | Control. That fires a
        /// hooked job only on an exact match, so an extra held Shift means no match.
        /// </summary>
        IntPtr OnKey(int code, IntPtr w, IntPtr l)
        {
            if (code >= 0 && (w.ToInt32() == WM_KEYDOWN || w.ToInt32() == WM_SYSKEYDOWN))
            {
                // The hook struct starts with the virtual key code.
                Keys k = (Keys)Marshal.ReadInt32(l) | Held(Keys.ControlKey, Keys.Control) | Held(Keys.ShiftKey, Keys.Shift) | Held(Keys.Menu, Keys.Alt);
                Keys[] keys = HotKeys;
                for (int i = 0; i < keys.Length; i++)
                    if (hooked[i] && keys[i] == k)
                    {
                        // The hook must return quickly, so the job runs after it; 1 swallows the key.
                        BeginInvoke(jobs[i]);
                        return (IntPtr)1;
                    }
            }
            // Every key that is not a hooked combination goes on to the next hook untouched.
            return Native.CallNextHookEx(hook, code, w, l);
        }

        static Keys Held(Keys vk, Keys modifier)
        {
            // The high bit of GetAsyncKeyState is set while the key is down at the moment of the
            // call.
            return (Native.GetAsyncKeyState((int)vk) & 0x8000) != 0 ? modifier : Keys.None;
        }

        protected override void WndProc(ref Message m)
        {
            // WParam carries the id that RegisterKeys gave, index + 1, so subtracting one finds
            // the job.
            if (m.Msg == Native.WM_HOTKEY) jobs[m.WParam.ToInt32() - 1]();
            else if (m.Msg == (int)CaptureMessage) RegionCapture();
            base.WndProc(ref m);
        }

        public void RegionCapture()
        {
            // One overlay at a time: a second press brings the open one forward.
            if (capture != null && !capture.IsDisposed)
            {
                capture.Activate();
                return;
            }
            capture = new CaptureWin(this);
            capture.Show();
        }

        public void OpenSettings()
        {
            if (settings != null && !settings.IsDisposed)
            {
                settings.Activate();
                return;
            }
            // The hotkeys are let go while the dialog is open, so they can be pressed into its boxes;
            // they come back as the dialog closes, with the new keys after OK.
            UnregisterKeys();
            settings = new SettingsWin(Cfg);
            // This runs on both OK and Cancel. Cfg changes only through Apply on OK, so Cancel
            // brings back the old keys.
            settings.FormClosed += (s, e) => RegisterKeys();
            settings.Show();
        }

        public void FullScreen()
        {
            // VirtualScreen covers every monitor, so the grab can be wider than the primary
            // screen.
            Output(ScreenGrab.Grab(SystemInformation.VirtualScreen));
        }

        public void Window()
        {
            Output(ScreenGrab.Grab(Native.WindowBounds(Native.GetForegroundWindow())));
        }

        /// <summary>所有截图的统一出口：放进剪贴板，开启自动保存时同时存入截图目录。</summary>
        /// <remarks>The bitmap is not disposed: Mono's clipboard keeps it and reads it whenever
        /// another program asks.</remarks>
        public void Output(Bitmap bmp)
        {
            // Clipboard first, then the optional save, both from the same bitmap.
            ScreenGrab.ToClipboard(bmp);
            if (Cfg.AutoSave) ScreenGrab.SaveToFolder(bmp, Cfg);
        }

        public void Balloon(string text)
        {
            tray.ShowBalloonTip(5000, "PSnap", text, ToolTipIcon.Info);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Keys and hook are released before the tray icon goes, while the handle still
                // exists.
                UnregisterKeys();
                tray.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
