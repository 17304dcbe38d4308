/*
 * Keeps the user's preferences as public fields with defaults, read from and written to a
 * key=value file under the roaming application data folder. Load starts from a fresh instance and
 * overwrites only the keys it recognises. Load and Save both swallow every error, so a missing or
 * damaged file leaves the defaults in place. The class also builds unique capture file names,
 * controls the per-user startup entry and formats hotkeys for display.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PSnap
{
    sealed class Settings
    {
        /// <summary>
        /// Per-user Run key; StartupEnabled keeps a "PSnap" value there.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public string SaveFolder = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.MyPictures), "PSnap");
        /// <summary>
        /// Load keeps this to "png" or "jpg"; it also serves as the file extension.
        /// </summary>
        public string Format = "png";
        // 可配置快捷键。默认：PrtSc / Ctrl + PrtSc / Alt + PrtSc。
        public Keys RegionKey = Keys.PrintScreen;
        /// <summary>
        /// Each value combines a key code with modifier bits; Save writes the combined integer.
        /// </summary>
        public Keys FullKey = Keys.PrintScreen | Keys.Control;
        public Keys WindowKey = Keys.PrintScreen | Keys.Alt;
        public bool Magnifier = true;
        public bool DetectWindows = true;
        public bool AutoSave = false;     // 截图后自动保存
        public string LastTool = "rect";  // 上一次标注类型
        public int SizeLevel = 1;         // 标注粗细等级 0/1/2
        public int ColorIndex = 0;        // 标注颜色索引 0..7
        /// <summary>
        /// When set, the overlay's Save button writes without a dialog.
        /// </summary>
        public bool QuickSave = false;
        public string ShareUrl = "https://share.example/upload.php";
        public string ShareKey = "";

        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PSnap"); }
        }
        static string FilePath { get { return Path.Combine(Dir, "settings.ini"); } }

        public static Settings Load()
        {
            Settings s = new Settings();
            try
            {
                // With no file, every field keeps its default.
                if (!File.Exists(FilePath)) return s;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    // Split at the first '=', so values may contain '='. Lines without one, or
                    // starting with one, are skipped. Unknown keys are ignored, and a repeated key
                    // takes its last value.
                    int i = line.IndexOf('=');
                    if (i <= 0) continue;
                    string k = line.Substring(0, i).Trim();
                    string v = line.Substring(i + 1).Trim();
                    switch (k)
                    {
                        // A blank folder or tool keeps the default; ShareUrl and ShareKey accept
                        // blanks.
                        case "SaveFolder": if (v.Length > 0) s.SaveFolder = v; break;
                        case "Format": s.Format = v == "jpg" ? "jpg" : "png"; break;
                        case "RegionKey": s.RegionKey = ParseKey(v, s.RegionKey); break;
                        case "FullKey": s.FullKey = ParseKey(v, s.FullKey); break;
                        case "WindowKey": s.WindowKey = ParseKey(v, s.WindowKey); break;
                        case "Magnifier": s.Magnifier = v == "1"; break;
                        case "DetectWindows": s.DetectWindows = v == "1"; break;
                        case "AutoSave": s.AutoSave = v == "1"; break;
                        case "QuickSave": s.QuickSave = v == "1"; break;
                        // Out-of-range numbers are clamped and non-numbers take the fallback: "9"
                        // gives 7, and "x" gives 0.
                        case "ColorIndex": s.ColorIndex = Clamp(ParseInt(v, 0), 0, 7); break;
                        case "SizeLevel": s.SizeLevel = Clamp(ParseInt(v, 1), 0, 2); break;
                        case "LastTool": if (v.Length > 0) s.LastTool = v; break;
                        case "ShareUrl": s.ShareUrl = v; break;
                        case "ShareKey": s.ShareKey = v; break;
                    }
                }
            }
            catch { }
            return s;
        }

        public void Save()
        {
            try
            {
                // Creates the settings folder on the first save.
                Directory.CreateDirectory(Dir);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("SaveFolder=" + SaveFolder);
                sb.AppendLine("Format=" + Format);
                // Keys are stored as numbers: Ctrl+PrtSc is 131072 + 44 = 131116.
                sb.AppendLine("RegionKey=" + (int)RegionKey);
                sb.AppendLine("FullKey=" + (int)FullKey);
                sb.AppendLine("WindowKey=" + (int)WindowKey);
                sb.AppendLine("Magnifier=" + (Magnifier ? 1 : 0));
                sb.AppendLine("DetectWindows=" + (DetectWindows ? 1 : 0));
                sb.AppendLine("AutoSave=" + (AutoSave ? 1 : 0));
                sb.AppendLine("QuickSave=" + (QuickSave ? 1 : 0));
                sb.AppendLine("ColorIndex=" + ColorIndex);
                sb.AppendLine("SizeLevel=" + SizeLevel);
                sb.AppendLine("LastTool=" + LastTool);
                sb.AppendLine("ShareUrl=" + ShareUrl);
                sb.AppendLine("ShareKey=" + ShareKey);
                // Written as UTF-8 without a byte order mark; any failure is dropped silently.
                File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        public string EnsureFolder()
        {
            // CreateDirectory does nothing when the folder exists; when it can't create one it
            // throws, and the error reaches the caller.
            Directory.CreateDirectory(SaveFolder);
            return SaveFolder;
        }

        /// <summary>生成不重复的截图路径：PSnap_yyyy-MM-dd_HH-mm-ss.ext。</summary>
        public string NewFilePath()
        {
            string dir = EnsureFolder();
            // The time has one-second precision, so two captures in the same second need the
            // suffix below.
            string name = "PSnap_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string path = Path.Combine(dir, name + "." + Format);
            // Taken names get _2, _3 and so on before the extension until a free one turns up.
            for (int i = 2; File.Exists(path); i++) path = Path.Combine(dir, name + "_" + i + "." + Format);
            return path;
        }

        public static bool StartupEnabled
        {
            get
            {
                // Enabled means the value exists, whatever it holds.
                try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue("PSnap") != null; }
                catch { return false; }
            }
            set
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                    {
                        // The path is quoted so spaces survive, and /tray is passed as the
                        // argument.
                        if (value) k.SetValue("PSnap", "\"" + Application.ExecutablePath + "\" /tray");
                        else k.DeleteValue("PSnap", false);
                    }
                }
                catch { }
            }
        }

        public static string KeyName(Keys k)
        {
            // Without a key code there is nothing to show, whatever modifiers are set.
            if ((k & Keys.KeyCode) == Keys.None) return "None";
            StringBuilder sb = new StringBuilder();
            // Modifiers appear in the order Ctrl, Shift, Alt, so Ctrl+Alt+PrtSc gives "Ctrl + Alt
            // + PrtSc".
            if ((k & Keys.Control) != 0) sb.Append("Ctrl + ");
            if ((k & Keys.Shift) != 0) sb.Append("Shift + ");
            if ((k & Keys.Alt) != 0) sb.Append("Alt + ");
            Keys kc = k & Keys.KeyCode;
            string name;
            // Keys has several names for one value (Snapshot and PrintScreen, Next and PageDown,
            // Prior and PageUp), so these are named explicitly instead of by ToString. D0..D9
            // become "0".."9".
            if (kc == Keys.Snapshot) name = "PrtSc";
            else if (kc >= Keys.D0 && kc <= Keys.D9) name = (kc - Keys.D0).ToString();
            else if (kc == Keys.Next) name = "PageDown";
            else if (kc == Keys.Prior) name = "PageUp";
            else name = kc.ToString();
            sb.Append(name);
            return sb.ToString();
        }

        static Keys ParseKey(string v, Keys fallback)
        {
            int n;
            if (!int.TryParse(v, out n)) return fallback;
            // Any integer is taken as it is, without a check that it is a valid key.
            return (Keys)n;
        }
        static int ParseInt(string v, int fallback) { int r; return int.TryParse(v, out r) ? r : fallback; }
        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
    }
}
