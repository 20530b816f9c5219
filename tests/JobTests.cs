/*
 * xUnit tests that drive the login, upload, settings, install, uninstall, window listing and
 * update code against a ShareStub started in-process on a free loopback port. xUnit makes a new
 * instance for each test, so the constructor wipes Config.DataDir and the downloads folder and
 * starts a fresh stub, and Dispose stops it. Private members are reached by reflection through
 * Hidden. Forms that the code under test runs in its own message loop are answered by When,
 * registered before the call. Parallel runs are turned off because the tests share Config.DataDir,
 * the registry, the clipboard and the downloads folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests : IDisposable
{
    /// <summary>
    /// Covers private static and instance members, used here for fields, Publish, RegisterProtocol,
    /// ListWindows and TrustedHost.
    /// </summary>
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    /// <summary>
    /// The stub answers /download/&lt;name&gt; from this folder, and Manifest writes version.json
    /// into it.
    /// </summary>
    private readonly string downloads = Path.Combine(Path.GetTempPath(), "ixlaro-downloads");
    private readonly string endpoint;
    private readonly ShareStub stub;

    public JobTests()
    {
        Assert.StartsWith(Path.GetTempPath(), Config.DataDir); // test.runsettings gives the tests a home of their own
        // Starting with no config.json or logs lets tests assert that config.json is absent and
        // read log rows by fixed index.
        if (Directory.Exists(Config.DataDir)) Directory.Delete(Config.DataDir, true);
        if (Directory.Exists(downloads)) Directory.Delete(downloads, true);
        Directory.CreateDirectory(downloads);
        int port = FreePort();
        stub = new ShareStub(port, downloads);
        endpoint = "http://127.0.0.1:" + port;
    }

    public void Dispose() { stub.Stop(); }

    /// <summary>
    /// Binding port 0 makes the OS choose an unused loopback port; the port is read and then
    /// released for the stub to bind.
    /// </summary>
    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, Hidden).GetValue(o); }

    /// <summary>
    /// Single throws unless exactly one button has that text, so a renamed or duplicated label
    /// fails the test here.
    /// </summary>
    private static Button ButtonOf(Form f, string text) { return f.Controls.OfType<Button>().Single(b => b.Text == text); }

    // While the code under test runs a form in its own message loop, act on it once it shows.
    private static void When<F>(Action<F> act) where F : Form
    {
        // The Tick runs on the UI thread inside whatever message loop the code under test starts,
        // so act runs within that loop. It polls every 300 ms and stops after the first match, so
        // each When acts on one form once.
        var t = new Timer { Interval = 300 };
        t.Tick += delegate
        {
            F f = Application.OpenForms.OfType<F>().FirstOrDefault();
            if (f == null) return;
            t.Stop();
            act(f);
        };
        t.Start();
    }

    // The browser's part of the login: the page for the form's challenge, and the code it shows.
    private string PageCode(SetupForm form)
    {
        // Hashes the form's private verifier the same way StartLogin did, so the stub stores its
        // new code against the very challenge the form would have sent. A page without the code
        // tag yields an empty string.
        string challenge = ShareStub.Challenge(Get<string>(form, "verifier"));
        string page = new WebClient { Encoding = Encoding.UTF8 }.DownloadString(endpoint + "/auth/app?challenge=" + challenge);
        return Regex.Match(page, "<h1 id=\"code\">([A-Za-z0-9]+)</h1>").Groups[1].Value;
    }

    private Config LoggedIn()
    {
        var cfg = new Config { Endpoint = endpoint };
        // Goes through the same clicks as a user; success saves the key into cfg and config.json
        // and closes the form.
        using (var form = new SetupForm(cfg))
        {
            form.Show();
            ButtonOf(form, "ブラウザでログイン").PerformClick();
            Get<TextBox>(form, "code").Text = PageCode(form);
            ButtonOf(form, "つなぐ").PerformClick();
        }
        return cfg;
    }

    private static string Publish(Config cfg, Bitmap bmp)
    {
        // Invokes Program's private static Publish, which the asserts treat as returning the page
        // URL, or null on failure.
        return (string)typeof(Program).GetMethod("Publish", Hidden).Invoke(null, new object[] { cfg, bmp });
    }

    private static string DataFile(string name) { return Path.Combine(Config.DataDir, name); }

    [Fact]
    public void LoginTradesTheBrowserCodeForAKey()
    {
        var cfg = new Config { Endpoint = endpoint };
        using (var form = new SetupForm(cfg))
        {
            form.Show();
            var status = Get<Label>(form, "status");
            ButtonOf(form, "つなぐ").PerformClick();
            // Before the login button the verifier is null, so the message names the login button
            // even though the code box is empty too.
            Assert.Contains("ブラウザでログイン", status.Text);
            ButtonOf(form, "ブラウザでログイン").PerformClick();
            ButtonOf(form, "つなぐ").PerformClick();
            Assert.Contains("コードを貼って", status.Text);
            string code = PageCode(form);
            // A code the stub never issued gets its 400 reply, whose message must appear
            // unchanged, and nothing is saved.
            Get<TextBox>(form, "code").Text = "X" + code;
            ButtonOf(form, "つなぐ").PerformClick();
            Assert.Equal("コードが違うか、もう使われています", status.Text);
            Assert.False(File.Exists(DataFile("config.json")));
            // The stub removes a code only after a match, so the real code still works with the
            // same verifier.
            Get<TextBox>(form, "code").Text = code;
            ButtonOf(form, "つなぐ").PerformClick();
            // Close on a form opened with Show disposes it, which proves Connect reached its
            // success path.
            Assert.True(form.IsDisposed);
        }
        Config saved = Config.Load();
        Assert.Matches("^snp_[A-Za-z0-9]+$", saved.Key);
        Assert.Equal(endpoint, saved.Endpoint);
    }

    [Fact]
    public void CaptureUploadsCopiesTheLinkAndOffersEdit()
    {
        Config cfg = LoggedIn();
        // Keeps Publish from starting a browser during the test.
        cfg.OpenBrowser = false;
        string url;
        When<Toast>(t => ButtonOf(t, "編集する").PerformClick());
        using (var bmp = new Bitmap(40, 30)) url = Publish(cfg, bmp);
        // The stub builds ids as one digit followed by 22 letters or digits.
        Assert.Matches("^" + endpoint + "/[0-9][A-Za-z0-9]{22}$", url);
        Assert.Equal(url, Clipboard.GetText());
        // Reading the image back from the stub checks that the 40×30 bitmap went up as a PNG.
        using (var img = Image.FromStream(new MemoryStream(new WebClient().DownloadData(url))))
            Assert.Equal(new Size(40, 30), img.Size);
        // The asserts treat column 1 as the local file name and column 2 as the URL.
        string[] row = File.ReadAllLines(DataFile("upload_log.csv")).Last().Split(',');
        Assert.Equal(url, row[2]);
        // SaveLocal keeps the value a new Config has, and a copy is expected under the logged
        // name.
        Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots", row[1])));
        using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\ixlaro\shell\open\command"))
            Assert.EndsWith("\" \"%1\"", (string)k.GetValue(""));
    }

    [Fact]
    public void FailedUploadsSayWhyAndARefusedKeyOpensTheLogin()
    {
        // A key the stub never issued makes /upload answer 401.
        var cfg = new Config { Endpoint = endpoint, Key = "snp_unknown", SaveLocal = false };
        bool login = false;
        When<Toast>(t => t.Close());
        // The 401 is expected to open the login form, and the flag records that it appeared.
        When<SetupForm>(f => { login = true; f.Close(); });
        using (var bmp = new Bitmap(40, 30)) Assert.Null(Publish(cfg, bmp));
        Assert.True(login);
        // With the stub stopped, the next upload cannot connect at all.
        stub.Stop();
        When<Toast>(t => t.Close());
        using (var bmp = new Bitmap(40, 30)) Assert.Null(Publish(cfg, bmp));
        string[] log = File.ReadAllLines(DataFile("upload_log.csv"));
        // Rows 1 and 2 are the two failures in order, each with empty file and URL columns before
        // the message.
        Assert.EndsWith(",,失敗: ログインが切れました。もう一度ログインしてください", log[1]);
        Assert.EndsWith(",,失敗: ネットにつながりません。通信を確認してください", log[2]);
    }

    [Fact]
    public void SettingsSaveTheOptionsAndCancelKeepsThem()
    {
        // Key, OwnerMark and Endpoint are set so the options save can be checked to keep them.
        new Config { Endpoint = endpoint, Key = "snp_abc", OwnerMark = "om_1" }.Save();
        using (var form = new SettingsForm(Config.Load()))
        {
            form.Show();
            // A Config saved without the two options loads with both true.
            foreach (var box in form.Controls.OfType<CheckBox>()) { Assert.True(box.Checked); box.Checked = false; }
            ButtonOf(form, "保存").PerformClick();
        }
        string saved = File.ReadAllText(DataFile("config.json"));
        Config cfg = Config.Load();
        Assert.False(cfg.OpenBrowser || cfg.SaveLocal);
        Assert.Equal("snp_abc", cfg.Key);
        Assert.Equal("om_1", cfg.OwnerMark);
        Assert.Equal(endpoint, cfg.Endpoint);
        using (var form = new SettingsForm(cfg))
        {
            form.Show();
            foreach (var box in form.Controls.OfType<CheckBox>()) { Assert.False(box.Checked); box.Checked = true; }
            // Both boxes were flipped back to checked, yet Cancel must leave config.json byte for
            // byte as Save wrote it.
            ButtonOf(form, "やめる").PerformClick();
        }
        Assert.Equal(saved, File.ReadAllText(DataFile("config.json")));
    }

    [Fact]
    public void InstallerUnpacksTheProgramAndUninstallRemovesWhatWasWritten()
    {
        // Under Mono the shortcuts fail (no COM), after the program is unpacked.
        Assert.False(new InstallerForm().QuietInstall(false));
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Snapla");
        // The installed Snapla.exe must be an exact copy of the program's assembly.
        Assert.Equal(File.ReadAllBytes(typeof(Program).Assembly.Location), File.ReadAllBytes(Path.Combine(dir, "Snapla.exe")));

        const string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Snapla";
        // The uninstall key and the protocol key are written here so that Run has both to delete.
        Registry.CurrentUser.CreateSubKey(uninstallKey).Close();
        typeof(Program).GetMethod("RegisterProtocol", Hidden).Invoke(null, null);
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Directory.CreateDirectory(desktop);
        var links = new[] { Path.Combine(programs, "Snapla.lnk"), Path.Combine(programs, "Snapla の設定.lnk"), Path.Combine(programs, "Ixlaro の設定.lnk"), Path.Combine(desktop, "Snapla.lnk") };
        // Empty files are enough, since Uninstaller deletes these paths without reading them.
        foreach (string lnk in links) File.WriteAllText(lnk, "");
        new Config { Key = "snp_abc" }.Save();

        // Quiet mode, so no message box blocks the test.
        Uninstaller.Run(true);
        Assert.DoesNotContain(links, File.Exists);
        // Holds only when the direct Directory.Delete branch runs, because the PowerShell branch
        // removes the folder later.
        Assert.False(Directory.Exists(dir));
        Assert.Null(Registry.CurrentUser.OpenSubKey(uninstallKey));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\ixlaro"));
        // The saved login must survive the uninstall.
        Assert.Equal("snp_abc", Config.Load().Key);
    }

    [Fact]
    public void WindowModeFindsAnotherProgramsWindow()
    {
        string setup = Path.Combine(Path.GetDirectoryName(typeof(InstallerForm).Assembly.Location), "SnaplaSetup.exe");
        using (var other = Process.Start(new ProcessStartInfo("mono", "\"" + setup + "\"") { UseShellExecute = false }))
        using (var overlay = new Overlay())
        {
            try
            {
                var list = new List<Rectangle>();
                // Polls ListWindows up to 60 times, 500 ms apart (about 30 s), until a 540×300
                // rectangle belonging to the other process shows up.
                for (int i = 0; i < 60 && !list.Any(r => r.Size == new Size(540, 300)); i++)
                {
                    System.Threading.Thread.Sleep(500);
                    list = (List<Rectangle>)typeof(Overlay).GetMethod("ListWindows", Hidden).Invoke(overlay, null);
                }
                Assert.Contains(list, r => r.Size == new Size(540, 300));
            }
            finally { other.Kill(); }
        }
    }

    private void Manifest(string version, string sig)
    {
        // The sha256 is 64 'a' characters with a size of 2048, and the sig field is left out when
        // sig is null.
        File.WriteAllText(Path.Combine(downloads, "version.json"), "{\"version\":\"" + version + "\",\"sha256\":\"" + new string('a', 64)
            + "\",\"size\":2048" + (sig == null ? "" : ",\"sig\":\"" + sig + "\"") + "}");
    }

    [Fact]
    public void UpdatesAreTakenOnlyWhenSigned()
    {
        var cfg = new Config { Endpoint = endpoint };
        byte[] exe = File.ReadAllBytes(typeof(Updater).Assembly.Location);
        Manifest("99.0.0.0", null);
        Assert.False(Updater.Check(cfg));
        Assert.Contains("更新 99.0.0.0 に署名が無いので入れ替えませんでした", File.ReadAllText(DataFile("update.log")));
        // A signature of all-zero bytes, which must fail verification.
        Manifest("99.0.0.0", Convert.ToBase64String(new byte[384]));
        Assert.False(Updater.Check(cfg));
        Assert.Contains("更新 99.0.0.0 の署名が合わないので入れ替えませんでした", File.ReadAllText(DataFile("update.log")));
        string log = File.ReadAllText(DataFile("update.log"));
        // At the current version no update is attempted, so even a bad signature adds nothing to
        // the log.
        Manifest(Updater.Current.ToString(), Convert.ToBase64String(new byte[384]));
        Assert.False(Updater.Check(cfg));
        Assert.Equal(log, File.ReadAllText(DataFile("update.log")));
        // After all three checks the running program file must be unchanged.
        Assert.Equal(exe, File.ReadAllBytes(typeof(Updater).Assembly.Location));
    }

    [Fact]
    public void UpdatesComeOnlyFromTheServiceHost()
    {
        MethodInfo trusted = typeof(Updater).GetMethod("TrustedHost", Hidden);
        string host = new Uri(Config.DefaultEndpoint).Host;
        // Only https on DefaultEndpoint's host is trusted; the same host over http and OldEndpoint
        // are both refused.
        Assert.True((bool)trusted.Invoke(null, new object[] { new Uri("https://" + host + "/download/Ixlaro.exe") }));
        Assert.False((bool)trusted.Invoke(null, new object[] { new Uri("http://" + host + "/download/Ixlaro.exe") }));
        Assert.False((bool)trusted.Invoke(null, new object[] { new Uri(Config.OldEndpoint) }));

        // A redirect to any other host is refused before it is followed.
        int port = FreePort();
        var redirect = new HttpListener();
        redirect.Prefixes.Add("http://127.0.0.1:" + port + "/");
        redirect.Start();
        redirect.BeginGetContext(r =>
        {
            var res = redirect.EndGetContext(r).Response;
            // Sends the client back to the same stub under the name localhost, so only the host
            // check can refuse the request.
            res.Redirect(endpoint.Replace("127.0.0.1", "localhost") + "/download/version.json");
            res.Close();
        }, null);
        Manifest("99.0.0.0", null);
        Assert.False(Updater.Check(new Config { Endpoint = "http://127.0.0.1:" + port }));
        redirect.Close();
        Assert.Contains("知らない相手（localhost）へ転送されたので取りませんでした", File.ReadAllText(DataFile("update.log")));
    }

    [Fact]
    public void TheOldEndpointMovesOnceTheTargetServesAManifest()
    {
        var cfg = new Config { Endpoint = Config.OldEndpoint, Key = "snp_abc" };
        // With no version.json served yet, the endpoint stays old.
        Assert.False(Updater.MoveEndpoint(cfg, endpoint));
        Assert.Equal(Config.OldEndpoint, cfg.Endpoint);
        Manifest("1.0.0.0", null);
        var other = new Config { Endpoint = "https://other.example", Key = "snp_abc" };
        // Only a config still on OldEndpoint is moved.
        Assert.False(Updater.MoveEndpoint(other, endpoint));
        Assert.Equal("https://other.example", other.Endpoint);
        // A trailing slash still counts as the old endpoint, and the move is saved with the key
        // kept.
        Assert.True(Updater.MoveEndpoint(new Config { Endpoint = Config.OldEndpoint + "/", Key = "snp_abc" }, endpoint));
        Assert.Equal(endpoint, Config.Load().Endpoint);
        Assert.Equal("snp_abc", Config.Load().Key);
    }
}
