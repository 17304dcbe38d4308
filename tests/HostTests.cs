/*
 * Checks Host end to end: xdotool sends real key presses through the X server to the registered
 * hotkeys or hook, a second mono process tests the single-instance message, and the settings
 * dialog is driven through its controls. Default keys can be read off the asserts: PrtSc for a
 * region, Ctrl + PrtSc for full screen and Alt + PrtSc for a window. The last tests check that
 * Settings saves, loads and falls back on values it cannot read.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PSnap.Tests
{
    public class HostTests
    {
        [Fact]
        public void FullScreenHotkeyCopiesAndSavesTheScreen()
        {
            Settings cfg = Env.NewSettings();
            using (new Host(cfg, true))
            {
                // Ctrl + PrtSc is the default full-screen key, so both the saved file and the
                // clipboard must have the size of the virtual screen.
                Env.Run("xdotool", "key ctrl+Print");
                Assert.Equal(SystemInformation.VirtualScreen.Size, Env.SavedSize(cfg.SaveFolder));
                Assert.Equal(SystemInformation.VirtualScreen.Size, Env.ClipboardSize());
            }
        }

        [Fact]
        public void WindowHotkeyTakesTheForegroundWindow()
        {
            Settings cfg = Env.NewSettings();
            using (new Host(cfg, true))
            using (Form other = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(50, 60, 210, 130) })
            {
                other.Show();
                // Pumps until SetForegroundWindow succeeds, so the Window job grabs this
                // borderless 210 by 130 form.
                Env.Pump(() => Native.SetForegroundWindow(other.Handle));
                Env.Run("xdotool", "key alt+Print");
                Assert.Equal(new Size(210, 130), Env.SavedSize(cfg.SaveFolder));
            }
        }

        [Fact]
        public void SecondStartAsksTheRunningCopyForARegionCapture()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PSnap.exe");
            using (new Host(Env.NewSettings(), true))
            {
                // A /tray start finds the running Host and exits without posting, so no overlay
                // may appear within 1.5 seconds. The plain start after it posts and does open one.
                Env.Run("mono", "\"" + exe + "\" /tray");
                Assert.False(Env.Pump(() => Env.FindOpen<CaptureWin>() != null, 1500));
                Env.Run("mono", "\"" + exe + "\"");
                CaptureWin win = Env.Open<CaptureWin>();
                Assert.NotNull(win);
                win.Close();
            }
        }

        [Fact]
        public void SettingsOkMovesTheRegionHotkey()
        {
            Settings cfg = Env.NewSettings();
            using (Host host = new Host(cfg, true))
            {
                host.OpenSettings();
                SettingsWin dlg = Env.Open<SettingsWin>();
                TextBox region = Find<TextBox>(dlg, "PrtSc");
                // Opening the dialog released the hotkeys, so this combination is only recorded in
                // the box.
                Env.Raise(region, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Shift | Keys.A));
                Assert.Equal("Ctrl + Shift + A", region.Text);
                Find<Button>(dlg, "OK").PerformClick();

                // OK saved the file and the dialog's closing registered the new key, so PrtSc no
                // longer opens an overlay and Ctrl + Shift + A does.
                Assert.Equal(Keys.Control | Keys.Shift | Keys.A, Settings.Load().RegionKey);
                Env.Run("xdotool", "key Print");
                Assert.False(Env.Pump(() => Env.FindOpen<CaptureWin>() != null, 1500));
                Env.Run("xdotool", "key ctrl+shift+a");
                Env.Open<CaptureWin>().Close();
            }
        }

        [Fact]
        public void SettingsCancelKeepsTheFileAndModifiersAloneAreNone()
        {
            Settings cfg = Env.NewSettings();
            cfg.Save();
            string before = File.ReadAllText(Path.Combine(Settings.Dir, "settings.ini"));
            using (SettingsWin dlg = new SettingsWin(cfg))
            {
                dlg.Show();
                TextBox full = Find<TextBox>(dlg, "Ctrl + PrtSc");
                // Ctrl alone shows None, and after Cancel both cfg and the file stay as they were.
                Env.Raise(full, "OnKeyDown", new KeyEventArgs(Keys.ControlKey | Keys.Control));
                Assert.Equal("None", full.Text);
                Find<Button>(dlg, "Cancel").PerformClick();
            }
            Assert.Equal(Keys.PrintScreen | Keys.Control, cfg.FullKey);
            Assert.Equal(before, File.ReadAllText(Path.Combine(Settings.Dir, "settings.ini")));
        }

        [Fact]
        public void SettingsReadBackWhatIsWrittenAndFallBackOnWhatIsNot()
        {
            Settings cfg = Env.NewSettings();
            cfg.RegionKey = Keys.Control | Keys.Shift | Keys.A;
            cfg.ColorIndex = 5;
            cfg.Save();
            Settings back = Settings.Load();
            Assert.Equal(new object[] { cfg.RegionKey, 5, true, cfg.SaveFolder }, new object[] { back.RegionKey, back.ColorIndex, back.AutoSave, back.SaveFolder });
            // The lines hold unparsable, unknown, keyless and valueless entries, and the assertion
            // below expects each of those values back at its default.
            File.WriteAllText(Path.Combine(Settings.Dir, "settings.ini"), "Magnifier=true\nFormat=gif\nColorIndex=12\nRegionKey=x\n=1\nAutoSave\n");
            back = Settings.Load();
            Assert.Equal(new object[] { false, "png", 7, Keys.PrintScreen, false }, new object[] { back.Magnifier, back.Format, back.ColorIndex, back.RegionKey, back.AutoSave });
        }

        static T Find<T>(Form dlg, string text) where T : Control
        {
            // Only the dialog's direct controls are searched, matched by their current text; null
            // when none matches.
            foreach (Control c in dlg.Controls)
                if (c is T && c.Text == text) return (T)c;
            return null;
        }
    }
}
