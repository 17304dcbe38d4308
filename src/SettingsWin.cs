/*
 * Edits a Settings object in a fixed dialog. The constructor stacks labelled rows downward with
 * Row, which moves the y cursor. Each hotkey box stores its Keys value in Tag. OK runs Apply,
 * which copies every control into the shared Settings, saves the file and sets start with Windows.
 * Cancel only closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PSnap
{
    /// <summary>设置对话框：截图目录、格式、三个快捷键、各项开关、分享地址与密钥。</summary>
    sealed class SettingsWin : Form
    {
        readonly Settings cfg;
        readonly TextBox folder = new TextBox(), shareUrl = new TextBox(), shareKey = new TextBox();
        readonly ComboBox format = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // Each box keeps its key combination in Tag.
        readonly TextBox[] keys = { new TextBox(), new TextBox(), new TextBox() };
        readonly CheckBox magnifier = new CheckBox { Text = "Magnifier" }, detect = new CheckBox { Text = "Detect windows" },
            autoSave = new CheckBox { Text = "Auto save" }, quickSave = new CheckBox { Text = "Quick save" },
            startup = new CheckBox { Text = "Start with Windows" };
        /// <summary>
        /// Top of the next row; each Row call moves it down 32 pixels.
        /// </summary>
        int y = 12;

        public SettingsWin(Settings cfg)
        {
            this.cfg = cfg;
            Text = "PSnap Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            folder.Text = cfg.SaveFolder;
            Row("Save folder", folder, 220);
            // y has already moved past the folder row, so y - 32 puts the button beside that row.
            Button browse = new Button { Text = "Browse...", Bounds = new Rectangle(340, y - 32, 80, 24) };
            browse.Click += (s, e) =>
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog { SelectedPath = folder.Text })
                    if (dlg.ShowDialog(this) == DialogResult.OK) folder.Text = dlg.SelectedPath;
            };
            Controls.Add(browse);
            format.Items.AddRange(new object[] { "png", "jpg" });
            format.SelectedItem = cfg.Format;
            Row("Format", format, 80);
            Keys[] values = { cfg.RegionKey, cfg.FullKey, cfg.WindowKey };
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i].ReadOnly = true;
                // Apply reads the Tag, not the Text, so the display string never has to be parsed
                // back.
                keys[i].Tag = values[i];
                keys[i].Text = Settings.KeyName(values[i]);
                // ReadOnly stops typing, and TakeKey records whatever combination is pressed.
                keys[i].KeyDown += TakeKey;
                // Windows sends PrtSc only as a key up.
                keys[i].KeyUp += (s, e) => { if (e.KeyCode == Keys.Snapshot) TakeKey(s, e); };
                Row(Host.JobNames[i], keys[i], 200);
            }
            magnifier.Checked = cfg.Magnifier;
            detect.Checked = cfg.DetectWindows;
            autoSave.Checked = cfg.AutoSave;
            quickSave.Checked = cfg.QuickSave;
            startup.Checked = Settings.StartupEnabled;
            // Checkboxes get an empty label, so their own text sits in the control column.
            foreach (CheckBox c in new[] { magnifier, detect, autoSave, quickSave, startup }) Row("", c, 200);
            shareUrl.Text = cfg.ShareUrl;
            shareKey.Text = cfg.ShareKey;
            Row("Share URL", shareUrl, 300);
            Row("Share key", shareKey, 300);
            // Both buttons sit 8 pixels under the last row; y + 46 in ClientSize leaves 12 pixels
            // below their 26-pixel height.
            Button ok = new Button { Text = "OK", Bounds = new Rectangle(250, y + 8, 80, 26) };
            Button cancel = new Button { Text = "Cancel", Bounds = new Rectangle(340, y + 8, 80, 26) };
            ok.Click += (s, e) => { Apply(); Close(); };
            cancel.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new Size(432, y + 46);
        }

        void Row(string label, Control c, int width)
        {
            Controls.Add(new Label { Text = label, Bounds = new Rectangle(12, y + 3, 104, 20) });
            // Every control starts at x 116 after a 104-wide label that starts at x 12, and is 24
            // high in a 32-pixel row.
            c.Bounds = new Rectangle(116, y, width, 24);
            Controls.Add(c);
            y += 32;
        }

        static void TakeKey(object sender, KeyEventArgs e)
        {
            // Stops the key from reaching the box as text or a beep.
            e.SuppressKeyPress = true;
            // A modifier pressed alone keeps only the modifier bits, which show as None.
            bool modifierOnly = e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.Menu;
            TextBox box = (TextBox)sender;
            // Example: Ctrl + Shift + A stores Control | Shift | A and shows "Ctrl + Shift + A".
            // Ctrl alone stores just Control, and RegisterKeys skips that because it has no key
            // code.
            box.Tag = modifierOnly ? e.Modifiers : e.KeyData;
            box.Text = Settings.KeyName((Keys)box.Tag);
        }

        void Apply()
        {
            // Trimming keeps stray spaces out of the saved folder path; the share fields are
            // trimmed the same way.
            cfg.SaveFolder = folder.Text.Trim();
            cfg.Format = (string)format.SelectedItem;
            cfg.RegionKey = (Keys)keys[0].Tag;
            cfg.FullKey = (Keys)keys[1].Tag;
            cfg.WindowKey = (Keys)keys[2].Tag;
            cfg.Magnifier = magnifier.Checked;
            cfg.DetectWindows = detect.Checked;
            cfg.AutoSave = autoSave.Checked;
            cfg.QuickSave = quickSave.Checked;
            cfg.ShareUrl = shareUrl.Text.Trim();
            cfg.ShareKey = shareKey.Text.Trim();
            // The file is written before the startup entry changes, so the entry is set even
            // though the startup checkbox is not kept in cfg.
            cfg.Save();
            Settings.StartupEnabled = startup.Checked;
        }
    }
}
