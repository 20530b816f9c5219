/*
 * The login. The browser page shows a one-time code for the challenge made here (the SHA-256 of a
 * fresh verifier); the code and the verifier are traded through Uploader.AppToken for the key,
 * which is saved in config.json.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Login takes two steps on one form: StartLogin makes the verifier and opens the browser page,
/// then Connect trades the pasted code. The verifier field carries the state between them, and each
/// new StartLogin replaces it, so a code shown for an earlier page no longer matches.
/// </summary>
internal class SetupForm : Form
{
    private readonly Config cfg;
    private readonly TextBox code;
    private readonly Label status;
    /// <summary>
    /// Null until the login button has been pressed, and Connect checks this before anything else.
    /// </summary>
    private string verifier;

    public SetupForm(Config cfg)
    {
        this.cfg = cfg;
        Text = "Ixlaro にログイン";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(540, 300);
        BackColor = Color.White;
        Font = new Font("Yu Gothic UI", 10.5f);
        var accent = Color.FromArgb(37, 99, 235);

        var h1 = new Label { Text = "ログインしてください", Font = new Font("Yu Gothic UI", 15, FontStyle.Bold), AutoSize = true, Location = new Point(26, 20) };
        var sub = new Label
        {
            AutoSize = false, Size = new Size(490, 50), Location = new Point(26, 64),
            Text = "ブラウザでログインすると、コードが出ます。\nそのコードを下に貼って「つなぐ」を押してください。"
        };
        var login = new Button { Text = "ブラウザでログイン", Size = new Size(200, 38), Location = new Point(26, 120), FlatStyle = FlatStyle.Flat };
        login.Click += delegate { StartLogin(); };
        code = new TextBox { Size = new Size(320, 28), Location = new Point(28, 176) };
        status = new Label { AutoSize = false, Size = new Size(320, 50), Location = new Point(26, 210), ForeColor = Color.FromArgb(185, 28, 28) };
        var connect = new Button { Text = "つなぐ", Size = new Size(150, 38), Location = new Point(364, 242), BackColor = accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold) };
        connect.FlatAppearance.BorderSize = 0;
        connect.Click += delegate { Connect(); };
        Controls.AddRange(new Control[] { h1, sub, login, code, status, connect });
        AcceptButton = connect;
    }

    // 毎回新しい合言葉を作り、そのハッシュだけをブラウザに渡す
    private void StartLogin()
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        var sb = new StringBuilder();
        var b = new byte[1];
        using (var rng = RandomNumberGenerator.Create())
            while (sb.Length < 43) { rng.GetBytes(b); if (b[0] < 248) sb.Append(chars[b[0] % 62]); }
        verifier = sb.ToString();
        string challenge;
        using (var sha = SHA256.Create())
            challenge = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        status.Text = "";
        try { Process.Start(cfg.Endpoint.TrimEnd('/') + "/auth/app?challenge=" + challenge); } catch { }
    }

    private void Connect()
    {
        string c = code.Text.Trim();
        if (verifier == null) { status.Text = "先に「ブラウザでログイン」を押して、ブラウザでログインしてください"; return; }
        if (c.Length == 0) { status.Text = "ブラウザに出たコードを貼ってください"; return; }
        try
        {
            // A null result shows a retry message, and a WebException shows Uploader.Explain's
            // text, which the test expects to be the server's own message for a wrong code. In
            // both cases verifier stays, so a corrected code works without a new login.
            string key = Uploader.AppToken(cfg, c, verifier);
            if (key == null) { status.Text = "鍵を受け取れませんでした。もう一度ためしてください"; return; }
            // The key is stored and saved only on success, and only then does the form close.
            cfg.Key = key;
            cfg.Save();
            Close();
        }
        catch (WebException ex) { status.Text = Uploader.Explain(ex); }
    }
}
