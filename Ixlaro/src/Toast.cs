/*
 * The small notice at the bottom right of the primary screen's working area. Show and ShowWithEdit
 * run it in a message loop of its own and return once it has closed: after ms milliseconds, on a
 * click, or through the 編集する button, which is what ShowWithEdit reports.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// 右下に少しだけ出る知らせ
internal class Toast : Form
{
    private bool edit;

    private Toast(string message, bool ok, bool withEdit, int ms)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false; TopMost = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.White;
        Font = new Font("Yu Gothic UI", 10.5f);
        var bar = new Panel { Dock = DockStyle.Left, Width = 6, BackColor = ok ? Color.FromArgb(21, 128, 61) : Color.FromArgb(185, 28, 28) };
        Size size = TextRenderer.MeasureText(message, Font, new Size(300, 0), TextFormatFlags.WordBreak);
        var text = new Label { Text = message, Size = new Size(300, size.Height), Location = new Point(22, 16) };
        Controls.Add(text);
        Controls.Add(bar);
        int height = text.Bottom + 16;
        if (withEdit)
        {
            var open = new Button { Text = "編集する", Size = new Size(110, 34), Location = new Point(214, height), BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold) };
            open.FlatAppearance.BorderSize = 0;
            open.Click += delegate { edit = true; Close(); };
            Controls.Add(open);
            height = open.Bottom + 14;
        }
        ClientSize = new Size(340, height);
        // 押せば、すぐ閉じる
        Click += delegate { Close(); };
        text.Click += delegate { Close(); };
        var timer = new Timer { Interval = ms };
        timer.Tick += delegate { timer.Stop(); Close(); };
        Load += delegate
        {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(wa.Right - Width - 16, wa.Bottom - Height - 16);
            timer.Start();
        };
        FormClosed += delegate { timer.Dispose(); };
    }

    public static void Show(string message, bool ok, int ms)
    {
        using (var t = new Toast(message, ok, false, ms)) Application.Run(t);
    }

    // 戻り値:「編集する」で閉じたら true
    public static bool ShowWithEdit(string message, int ms)
    {
        using (var t = new Toast(message, true, true, ms))
        {
            Application.Run(t);
            return t.edit;
        }
    }
}
