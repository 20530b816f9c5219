/*
 * Installs a per-user copy of Snapla, stored inside this setup program as a resource, either
 * through a two-page dialog or silently when /quiet is passed. Both paths go through DoInstall.
 * DoInstall stops any running copy at the target path, writes the exe under
 * LocalApplicationData\Programs\Snapla, creates shortcuts and registers an uninstall entry under
 * HKCU. On success it sets installed and swaps the confirm page for the done page. On failure it
 * shows the error and re-enables the install button.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

/* Snapla のインストール窓（管理者の許可は不要／ユーザーごとに入ります）。 */
internal static class SetupProgram
{
    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        var form = new InstallerForm();
        // With /quiet the form is built but never shown, and the exit code is 0 on success or 1 on
        // failure; /nodesktop is only checked here, so "/quiet /nodesktop" gives withDesktop
        // false.
        if (Array.IndexOf(args, "/quiet") >= 0)
        {
            bool withDesktop = Array.IndexOf(args, "/nodesktop") < 0;
            return form.QuietInstall(withDesktop) ? 0 : 1;
        }
        // Without /quiet the dialog decides the outcome, so the exit code is always 0.
        Application.Run(form);
        return 0;
    }
}

internal class InstallerForm : Form
{
    /// <summary>
    /// The assembly version of this setup program is what gets written as DisplayVersion.
    /// </summary>
    static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    /// <summary>
    /// Under LocalApplicationData, so writing here and to HKCU needs no administrator rights.
    /// </summary>
    static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Snapla");
    static readonly string Exe = Path.Combine(Dir, "Snapla.exe");

    readonly Panel page1, page2;
    readonly CheckBox desktop, launch;
    readonly Label status;
    readonly Button install;
    /// <summary>
    /// Set only after every install step has succeeded; QuietInstall reports it.
    /// </summary>
    bool installed;

    public InstallerForm()
    {
        Text = "Snapla のインストール";
        // If the icon can't be extracted the form keeps the default icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(540, 300);
        BackColor = Color.White;
        Font = new Font("Yu Gothic UI", 10.5f);
        var accent = Color.FromArgb(37, 99, 235);

        // page 1 — confirm
        page1 = new Panel { Dock = DockStyle.Fill };
        var h1 = new Label { Text = "Snapla をインストールします", Font = new Font("Yu Gothic UI", 15, FontStyle.Bold), AutoSize = true, Location = new Point(26, 20) };
        // Chosen once, at construction: if Exe already exists the text describes replacing it,
        // otherwise a fresh per-user install.
        var sub = new Label
        {
            AutoSize = false, Size = new Size(490, 90), Location = new Point(26, 64),
            Text = "画面の好きな範囲をドラッグするだけで、共有用のURLができるアプリです。\n"
                 + (File.Exists(Exe) ? "すでに入っているので、新しい版に入れ替えます（ログインなどの設定はそのまま残ります）。"
                                     : "このパソコンの自分のユーザーだけに入れます（管理者の許可は要りません）。")
        };
        desktop = new CheckBox { Text = "デスクトップに「Snapla」を作る", Checked = true, AutoSize = true, Location = new Point(28, 162) };
        // Red error line, empty until DoInstall fails.
        status = new Label { AutoSize = false, Size = new Size(490, 40), Location = new Point(26, 194), ForeColor = Color.FromArgb(185, 28, 28) };
        install = new Button { Text = "インストール", Size = new Size(150, 38), Location = new Point(364, 242), BackColor = accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold) };
        install.FlatAppearance.BorderSize = 0;
        install.Click += (s, e) => DoInstall();
        var cancel = new Button { Text = "やめる", Size = new Size(100, 38), Location = new Point(254, 242), FlatStyle = FlatStyle.Flat };
        cancel.Click += (s, e) => { Close(); };
        page1.Controls.AddRange(new Control[] { h1, sub, desktop, status, install, cancel });
        AcceptButton = install;

        // page 2 — done
        page2 = new Panel { Dock = DockStyle.Fill, Visible = false };
        var done = new Label { Text = "インストールしました", Font = new Font("Yu Gothic UI", 15, FontStyle.Bold), AutoSize = true, Location = new Point(26, 20), ForeColor = Color.FromArgb(21, 128, 61) };
        var doneSub = new Label
        {
            AutoSize = false, Size = new Size(490, 110), Location = new Point(26, 64),
            Text = "スタートメニューに「Snapla」ができました。\n\n"
                 + "おすすめ：スタートメニューの「Snapla」を右クリック →「タスクバーにピン留めする」。"
                 + "以後はタスクバーから1回押すだけで撮れます。"
        };
        launch = new CheckBox { Text = "続けて、ログインする", Checked = true, AutoSize = true, Location = new Point(28, 190) };
        var close = new Button { Text = "完了", Size = new Size(150, 38), Location = new Point(364, 242), BackColor = accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold) };
        close.FlatAppearance.BorderSize = 0;
        // Starts the installed exe with --setup when launch is checked; a failed start is ignored
        // and the form still closes.
        close.Click += (s, e) => { if (launch.Checked) try { System.Diagnostics.Process.Start(Exe, "--setup"); } catch { } Close(); };
        page2.Controls.AddRange(new Control[] { done, doneSub, launch, close });

        // Both panels fill the form; page2 stays hidden until DoInstall succeeds and hides page1.
        Controls.Add(page2);
        Controls.Add(page1);
    }

    /* /quiet 指定ならダイアログを出さずに入れる。 */
    public bool QuietInstall(bool withDesktop)
    {
        // DoInstall reads desktop.Checked, so setting it here is how the flag reaches it;
        // DoInstall catches its own exceptions, so success is read from installed.
        desktop.Checked = withDesktop;
        DoInstall();
        return installed;
    }

    void DoInstall()
    {
        // Disabled while installing and re-enabled only in the catch, so after success the button
        // stays off.
        install.Enabled = false;
        status.Text = "";
        try
        {
            Directory.CreateDirectory(Dir);

            /* 入れ替え時は常駐を一度だけ終わらせる（自動では起動し直さない）。 */
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("Snapla"))
            {
                try
                {
                    // Only processes whose main module is exactly Exe (case-insensitive) are
                    // killed; copies elsewhere keep running. Processes whose module can't be read
                    // are skipped. The wait of up to 3000 ms lets the file be released before it
                    // is overwritten.
                    if (string.Equals(p.MainModule.FileName, Exe, StringComparison.OrdinalIgnoreCase))
                    { p.Kill(); p.WaitForExit(3000); }
                }
                catch { }
            }

            // File.Create truncates an existing exe, so an upgrade overwrites it in place.
            using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream("Snapla.exe"))
            using (var dst = File.Create(Exe))
                src.CopyTo(dst);

            var menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Snapla.lnk");
            MakeShortcut(menu, "", "範囲を撮って、すぐURLで共有");
            // The second Start menu shortcut runs the same exe with --settings.
            MakeShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Snapla の設定.lnk"), "--settings", "パソコンにも保存するか、などの設定");

            var deskLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Snapla.lnk");
            if (desktop.Checked) MakeShortcut(deskLnk, "", "範囲を撮って、すぐURLで共有");

            /* アプリの「設定」からアンインストールできるように登録 */
            using (var uk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Snapla"))
            {
                uk.SetValue("DisplayName", "Snapla");
                uk.SetValue("DisplayVersion", Version);
                uk.SetValue("Publisher", "株式会社ポルンガ");
                uk.SetValue("DisplayIcon", Exe + ",0");
                uk.SetValue("InstallLocation", Dir);
                // The path is quoted because it may contain spaces; Windows runs this command to
                // uninstall.
                uk.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
                uk.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                uk.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                // Size in KB, at least 1: a 2,500,000-byte exe gives 2500000 / 1024 = 2441.
                uk.SetValue("EstimatedSize", (int)Math.Max(1L, new FileInfo(Exe).Length / 1024L), Microsoft.Win32.RegistryValueKind.DWord);
            }

            // Reached only if no earlier step threw.
            installed = true;
            page1.Visible = false;
            page2.Visible = true;
        }
        catch (Exception ex)
        {
            // Any failure, from copying to registry writes, ends here with its message shown.
            status.Text = "インストールできませんでした：" + ex.Message;
            install.Enabled = true;
        }
    }

    static void MakeShortcut(string lnk, string args, string description)
    {
        // The WScript.Shell COM object is created from its ProgID and driven through reflection,
        // so no interop types are needed.
        var t = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        var st = sc.GetType();
        // Every shortcut targets Exe, starts in Dir and uses the exe's first icon; Save writes the
        // .lnk file.
        st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { Exe });
        st.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { args });
        st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Dir });
        st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { description });
        st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { Exe + ",0" });
        st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    }
}
