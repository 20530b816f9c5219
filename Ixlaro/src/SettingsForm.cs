/*
 * The window behind --settings: the user options that Config holds, saved to config.json.
 */
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Edits only OpenBrowser and SaveLocal of the Config it is given, and both check boxes start from
/// that Config's current values.
/// </summary>
internal class SettingsForm : Form
{
    public SettingsForm(Config cfg)
    {
        Text = "Ixlaro の設定";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(540, 240);
        BackColor = Color.White;
        Font = new Font("Yu Gothic UI", 10.5f);

        var h1 = new Label { Text = "設定", Font = new Font("Yu Gothic UI", 15, FontStyle.Bold), AutoSize = true, Location = new Point(26, 20) };
        var open = new CheckBox { Text = "共有のあと、ページをブラウザで開く", Checked = cfg.OpenBrowser, AutoSize = true, Location = new Point(28, 74) };
        var local = new CheckBox { Text = "撮った画像をピクチャの Screenshots にも残す", Checked = cfg.SaveLocal, AutoSize = true, Location = new Point(28, 110) };
        var save = new Button { Text = "保存", Size = new Size(150, 38), Location = new Point(364, 182), BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold) };
        save.FlatAppearance.BorderSize = 0;
        // Save writes the boxes back into the same cfg object, so the caller sees the new values
        // too, and cfg.Save stores them along with the other fields cfg already holds. Closing any
        // other way leaves cfg and config.json as they were, because the boxes are read only here.
        save.Click += delegate { cfg.OpenBrowser = open.Checked; cfg.SaveLocal = local.Checked; cfg.Save(); Close(); };
        var cancel = new Button { Text = "やめる", Size = new Size(100, 38), Location = new Point(254, 182), FlatStyle = FlatStyle.Flat };
        cancel.Click += delegate { Close(); };
        Controls.AddRange(new Control[] { h1, open, local, save, cancel });
        // Enter triggers Save, and Esc triggers Cancel.
        AcceptButton = save;
        CancelButton = cancel;
    }
}
