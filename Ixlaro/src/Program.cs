/*
 * Runs one action per start, chosen from the first argument: uninstall, setup (also whenever no
 * key is saved), settings, opening an edit link, or, by default, a capture. A capture runs the
 * Overlay form in its own message loop and reads its Selected rectangle, in screen coordinates,
 * after it closes. Main copies that screen area into a bitmap and passes it to Publish. Publish
 * encodes a PNG once, may save it to Pictures\Screenshots, uploads it through Uploader, copies the
 * returned link, logs the attempt through Log, and returns the link if the user chose to edit.
 * OpenPage then adds a ticket and opens the page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    [DllImport("user32.dll")]
    private static extern IntPtr SetProcessDpiAwarenessContext(IntPtr value);

    [STAThread]
    private static void Main(string[] args)
    {
        // This is called before any window exists, so screen coordinates match physical pixels.
        // The empty catch covers systems without this export, where the call throws
        // EntryPointNotFoundException.
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { } // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
        Application.EnableVisualStyles();
        // ThrowException lets UI-thread exceptions skip the Windows Forms error dialog and reach
        // the AppDomain handler below, which appends them to error.log.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
        {
            try
            {
                // DataDir is read again here, so the error log goes beside a portable config.json
                // when one exists. Any failure while logging is swallowed, so the handler itself
                // never throws.
                Directory.CreateDirectory(Config.DataDir);
                File.AppendAllText(Path.Combine(Config.DataDir, "error.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + e.ExceptionObject + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        };
        // Uninstall is checked before the config is loaded, so it runs even when config.json can't
        // be read. --quiet is found at any position in args.
        if (args.Length > 0 && args[0] == "--uninstall")
        {
            Uninstaller.Run(Array.IndexOf(args, "--quiet") >= 0);
            return;
        }
        Updater.CleanUp(); // 更新の後始末
        EnsureSettingsShortcut(); // 古いバージョンから更新した人にも、設定への入口を作る
        Config cfg;
        // Only a read failure ends the run here. A missing file is not an error: Load returns
        // defaults with no key, which sends the user to setup below.
        try { cfg = Config.Load(); }
        catch (Exception ex) { Toast.Show("設定が読めません\n" + ex.Message, false, 6000); return; }
        // Without a key no upload can be authorized, so the first run always opens setup, and
        // --setup forces it again. Both this path and settings exit when the form closes, without
        // capturing.
        if (!cfg.HasKey || (args.Length > 0 && args[0] == "--setup"))
        {
            using (var sf = new SetupForm(cfg)) { Application.Run(sf); }
            return;
        }
        if (args.Length > 0 && args[0] == "--settings")
        {
            using (var sf = new SettingsForm(cfg)) { Application.Run(sf); }
            return;
        }
        // Snaplaのリンクから開いたとき:ブラウザに渡して、編集画面を開く
        if (args.Length > 0 && args[0].StartsWith("ixlaro:", StringComparison.OrdinalIgnoreCase))
        {
            // Only the id after edit/ is taken: a digit followed by 22 letters or digits, the same
            // shape OpenPage checks. The page URL is rebuilt from the configured endpoint, so the
            // link supplies the id but never the host.
            var lm = Regex.Match(args[0], "edit/([0-9][A-Za-z0-9]{22})");
            if (lm.Success) OpenBrowserEditor(cfg, cfg.Endpoint.TrimEnd('/') + "/" + lm.Groups[1].Value);
            return;
        }
        Rectangle area;
        // Selected stays Rectangle.Empty when the user presses Escape, right-clicks or switches
        // away, so the size check below ends those runs.
        using (var overlay = new Overlay()) { Application.Run(overlay); area = overlay.Selected; }
        // Cancels and stray clicks end the program silently. For example, a 2x40 drag fails
        // because one side is under 3 pixels.
        if (area.Width < 3 || area.Height < 3) return;
        // Without this pause the translucent dark overlay could still be on screen and would be
        // copied into the image.
        Thread.Sleep(80); // オーバーレイが消えるのを待つ
        using (var bmp = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb))
        {
            using (var g = Graphics.FromImage(bmp))
                g.CopyFromScreen(area.Location, Point.Empty, area.Size, CopyPixelOperation.SourceCopy);
            // The result is non-null only when the upload succeeded and the user picked edit on
            // the final notice.
            string url = Publish(cfg, bmp); // 保存して、送って、リンクを作る
            if (url != null) OpenBrowserEditor(cfg, url);
            Updater.CheckDaily(cfg); // 新しい版があれば受け取る
        }
    }

    // スタートメニューに設定への入口を作る(あれば何もしない)。更新したら、新しい入口が現れる
    private static void EnsureSettingsShortcut()
    {
        try
        {
            // The only check is whether the shortcut exists; an existing shortcut is never
            // rewritten, even if the exe has moved.
            string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Ixlaro の設定.lnk");
            if (File.Exists(lnk)) return;
            string exe = Application.ExecutablePath;
            // IWshRuntimeLibrary には依存しない
            Type shl = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(shl);
            object sc = shl.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type t = sc.GetType();
            t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exe });
            // The shortcut starts this same exe with --settings, which Main routes to
            // SettingsForm.
            t.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { "--settings" });
            t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(exe) });
            t.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "パソコンにも保存するか、などの設定" });
            // ",0" selects the first icon embedded in the exe.
            t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { exe + ",0" });
            t.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }
        catch { }
    }

    // ブラウザで編集画面を開く。置き場に渡した札を付けると、ログインせずに開く
    private static void OpenBrowserEditor(Config cfg, string pageUrl) { OpenPage(cfg, pageUrl, true); }
    /// <summary>
    /// Only a URL made of the endpoint base, or the built-in fallback base, followed by exactly a
    /// 23-character id is opened. Anything else is dropped silently, including a URL with a further
    /// path or a query. For example, base plus 1 and 22 letters passes, while base plus x/1… fails.
    /// </summary>
    private static void OpenPage(Config cfg, string pageUrl, bool edit)
    {
        // 開くのは、この置き場が作ったページに限る
        string baseUrl = cfg.Endpoint.TrimEnd('/') + "/";
        // A URL not under the configured endpoint is checked again against the built-in base, so
        // pages returned from that base still open when a custom endpoint is set.
        if (!pageUrl.StartsWith(baseUrl, StringComparison.Ordinal)) baseUrl = Config.DefaultEndpoint + "/";
        if (!pageUrl.StartsWith(baseUrl, StringComparison.Ordinal)
            || !Regex.IsMatch(pageUrl.Substring(baseUrl.Length), "^[0-9][A-Za-z0-9]{22}$")) return;
        var q = new StringBuilder();
        // Ticket makes a network request on each open and returns null on any failure, in which
        // case the page opens without t=. Only a 32-character alphanumeric ticket is added, so the
        // query never needs escaping.
        string ticket = Uploader.Ticket(cfg);
        if (ticket != null && Regex.IsMatch(ticket, "^[A-Za-z0-9]{32}$")) q.Append("t=" + ticket);
        // Parameters go in the order t then edit, giving ?t=…&edit=1, or ?edit=1 alone when there
        // is no ticket.
        if (edit) q.Append((q.Length > 0 ? "&" : "") + "edit=1");
        // Process.Start with a URL hands it to the default browser through the shell; a failure is
        // ignored.
        try { Process.Start(pageUrl + (q.Length > 0 ? "?" + q : "")); } catch { }
    }

    // ixlaro: リンクに使うブラウザとの合図(今のユーザーにだけ登録)
    private static void RegisterProtocol()
    {
        try
        {
            string exe = Application.ExecutablePath;
            // Keys under HKCU\Software\Classes need no administrator rights. They are rewritten on
            // every successful upload, so the command follows the exe if it has moved.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\ixlaro"))
            {
                k.SetValue("", "URL:Ixlaro");
                // The empty URL Protocol value is what marks this key as a URL scheme to the
                // shell.
                k.SetValue("URL Protocol", "");
                using (RegistryKey ic = k.CreateSubKey("DefaultIcon")) ic.SetValue("", "\"" + exe + "\",0");
                // %1 passes the whole link as args[0], which is the value Main's scheme branch
                // matches. The quotes keep paths with spaces intact.
                using (RegistryKey cmd = k.CreateSubKey(@"shell\open\command")) cmd.SetValue("", "\"" + exe + "\" \"%1\"");
            }
        }
        catch { }
    }

    private static byte[] ToPng(Bitmap bmp)
    {
        using (var ms = new MemoryStream())
        {
            bmp.Save(ms, ImageFormat.Png);
            // ToArray copies the stream contents, so the returned bytes remain valid after the
            // stream is disposed.
            return ms.ToArray();
        }
    }

    // 選んだ画像を、ローカル保存 → 共有 → URL化してクリップボード。戻り値:編集に送る画像URL(届かなかったらnull)
    private static string Publish(Config cfg, Bitmap bmp)
    {
        // The PNG is encoded once and reused for the local file, the upload and the clipboard
        // fallback.
        byte[] png = ToPng(bmp);
        DateTime now = DateTime.Now;
        string savedFile = "";
        if (cfg.SaveLocal)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");
            Directory.CreateDirectory(dir);
            // Names carry the time to the second, and repeats in the same second get a counter.
            // For example, "… 120501.png" is followed by "… 120501 (2).png", then "… (3).png".
            string baseName = "スクリーンショット " + now.ToString("yyyy-MM-dd HHmmss");
            savedFile = baseName + ".png";
            int n = 2;
            while (File.Exists(Path.Combine(dir, savedFile)))
                savedFile = baseName + " (" + (n++) + ").png";
            // The local save happens before the upload and outside the try, so a disk error throws
            // out of Publish before anything is sent.
            File.WriteAllBytes(Path.Combine(dir, savedFile), png);
        }
        string when = now.ToString("yyyy-MM-dd HH:mm:ss");
        string url;
        // WebException covers HTTP error statuses and network failures. Other exceptions, such as
        // the unreadable-reply exception from Upload, reach the general catch.
        try { url = Uploader.Upload(cfg, png); }
        catch (WebException ex)
        {
            string why = Uploader.Explain(ex);
            // savedFile is empty when local saving is off, which leaves the log's file column
            // blank.
            Log.Append(when, savedFile, "", "失敗: " + why);
            SetClipboardImage(png); // ネットにつながらなくても、コピーだけは済ませる
            Toast.Show("アップロードできませんでした\n" + why + "\n画像は" + (cfg.SaveLocal ? "手元と" : "") + "クリップボードに残っています", false, 7000);
            var er = ex.Response as HttpWebResponse;
            // A 401 means the key was refused, so setup opens to get a new key. This run still
            // returns null and doesn't retry.
            if (er != null && er.StatusCode == HttpStatusCode.Unauthorized)
            {
                using (var sf = new SetupForm(cfg)) { Application.Run(sf); }
            }
            return null;
        }
        catch (Exception ex)
        {
            Log.Append(when, savedFile, "", "失敗: " + ex.Message);
            SetClipboardImage(png);
            Toast.Show("アップロード失敗\n画像は" + (cfg.SaveLocal ? "手元と" : "") + "クリップボードに残っています", false, 6000);
            return null;
        }
        bool copied = false;
        // Another process may briefly hold the clipboard, so the copy is tried up to three times,
        // 150 ms apart. If all three fail, the URL is still logged and the notice says so.
        for (int i = 0; i < 3 && !copied; i++)
        {
            try { Clipboard.SetText(url); copied = true; }
            catch { Thread.Sleep(150); }
        }
        Log.Append(when, savedFile, url, copied ? "" : "コピー失敗");
        RegisterProtocol(); // ixlaro: リンクから編集画面を開けるように
        // With OpenBrowser on, the page first opens for viewing. Choosing edit later opens it
        // again with edit=1 from Main.
        if (cfg.OpenBrowser) OpenPage(cfg, url, false);
        // The notice stays 8 s instead of 5 s when the copy failed. Its bool result decides
        // whether Main opens the editor.
        bool open = Toast.ShowWithEdit(copied ? "URLをコピーしました" : "URLをコピーできませんでした\n開いたページの右上からコピーできます",
                                       copied ? 5000 : 8000);
        return open ? url : null;
    }

    private static void SetClipboardImage(byte[] png)
    {
        try
        {
            // Image.FromStream needs its stream alive while the image is in use, so both stay open
            // until SetImage returns. Any failure leaves the clipboard as it was.
            using (var ms = new MemoryStream(png))
            using (var img = Image.FromStream(ms))
                Clipboard.SetImage(img);
        }
        catch { }
    }
}

// ====================  範囲選択の幕(Spaceでウィンドウ選択、Enterで画面全体)  ====================
internal class Overlay : Form
{
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr l);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, StringBuilder sb, int n);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out int v, int size);
    private delegate bool EnumProc(IntPtr h, IntPtr l);
    private struct RECT { public int L, T, R, B; }
    /// <summary>
    /// HoleColor is the TransparencyKey. A rectangle painted in it becomes fully see-through, so
    /// the selection shows the undimmed screen while the rest stays 35% black.
    /// </summary>
    private static readonly Color HoleColor = Color.FromArgb(255, 0, 255);
    /// <summary>
    /// Screen coordinates, and empty unless a selection is completed; Main reads it after the form
    /// closes.
    /// </summary>
    public Rectangle Selected;
    private Point start;
    /// <summary>
    /// In client coordinates: the drag rectangle, or the hovered window or monitor in window mode.
    /// </summary>
    private Rectangle current;
    private bool dragging = false;
    private bool windowMode = false;
    private List<Rectangle> windows; // 前から順
    public Overlay()
    {
        Selected = Rectangle.Empty;
        current = Rectangle.Empty;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false; TopMost = true;
        AutoScaleMode = AutoScaleMode.None; // 既定のままだと、画面の作りがずれる
        // The form spans every monitor, so a client point equals a screen point minus Left/Top,
        // and those offsets can be negative.
        Bounds = SystemInformation.VirtualScreen;
        BackColor = Color.Black;
        TransparencyKey = HoleColor;
        Opacity = 0.35;
        Cursor = Cursors.Cross;
        DoubleBuffered = true;
        KeyPreview = true;
        // Space and Enter are ignored during a drag, so the mode can't change halfway through a
        // selection.
        KeyDown += delegate(object s, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) Close();
            else if (e.KeyCode == Keys.Space && !dragging) ToggleWindowMode();
            else if (e.KeyCode == Keys.Return && !dragging) { Selected = Screen.FromPoint(Cursor.Position).Bounds; Close(); } // 指のあるところ丸ごと
        };
        Shown += delegate { Activate(); Focus(); };
        // Switching to another window cancels the overlay, except during a drag.
        Deactivate += delegate { if (!dragging) Close(); };
    }
    /// <summary>
    /// Client points are converted by adding the form's position, which works because the
    /// borderless form's client area starts at its top-left corner.
    /// </summary>
    private Point ToScreen(Point p) { return new Point(p.X + Left, p.Y + Top); }
    private void ToggleWindowMode()
    {
        windowMode = !windowMode;
        Cursor = windowMode ? Cursors.Hand : Cursors.Cross;
        if (windowMode)
        {
            // The list is not refreshed while window mode stays on, so a window that moves keeps
            // its old rectangle.
            windows = ListWindows(); // 一度集めて使い回す
            HoverWindow(PointToClient(Cursor.Position));
        }
        else
        {
            Rectangle before = current;
            current = Rectangle.Empty;
            // The area is inflated by 4 so the 3-pixel border drawn outside the rectangle is
            // erased as well.
            before.Inflate(4, 4); Invalidate(before);
        }
    }
    private List<Rectangle> ListWindows()
    {
        var list = new List<Rectangle>();
        // The callback delegate is used only during the synchronous EnumWindows call, so it needs
        // no pinning.
        IntPtr self = Handle;
        uint me = (uint)Process.GetCurrentProcess().Id;
        EnumWindows(delegate(IntPtr h, IntPtr l)
        {
            if (h == self || !IsWindowVisible(h) || IsIconic(h)) return true;
            uint pid; GetWindowThreadProcessId(h, out pid);
            if (pid == me) return true; // Snaplaの幕や案内は選ばない
            int cloaked;
            if (DwmGetWindowAttribute(h, 14, out cloaked, 4) == 0 && cloaked != 0) return true; // 別の仮想デスクトップのもの
            var cls = new StringBuilder(64);
            GetClassName(h, cls, 64);
            string c = cls.ToString();
            if (c == "Progman" || c == "WorkerW") return true; // デスクトップそのもの
            RECT r;
            if (DwmGetWindowAttribute(h, 9, out r, Marshal.SizeOf(typeof(RECT))) != 0) return true; // 見た目の大きさ
            var rc = Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
            // Each window is clipped to the virtual screen, so one that is partly off-screen
            // yields only its visible part. Anything under 8 pixels on a side after clipping is
            // dropped.
            rc.Intersect(SystemInformation.VirtualScreen);
            if (rc.Width >= 8 && rc.Height >= 8) list.Add(rc);
            return true; // 重なりは前から順に見るので、見つけたら使う
        }, IntPtr.Zero);
        return list;
    }
    // いま指している窓をcurrentに置く(重なっていれば、いちばん前の窓が選ばれる)
    private void HoverWindow(Point client)
    {
        Point s = ToScreen(client);
        Rectangle pick = Rectangle.Empty;
        // The first match wins because the list runs front to back, so the topmost window under
        // the cursor is chosen.
        foreach (Rectangle rc in windows) { if (rc.Contains(s)) { pick = rc; break; } }
        if (pick.IsEmpty) pick = Screen.FromPoint(s).Bounds; // 窓がないところは、指のあるところ丸ごと
        // The rectangle is converted to client coordinates. Returning early when it is unchanged
        // avoids a repaint on every mouse move inside the same window.
        var local = new Rectangle(pick.X - Left, pick.Y - Top, pick.Width, pick.Height);
        if (local == current) return;
        Rectangle before = current;
        current = local;
        var dirty = Rectangle.Union(before, current);
        // The union of the old and new areas is invalidated, so one paint erases the old highlight
        // and draws the new one.
        dirty.Inflate(4, 4); Invalidate(dirty);
    }
    private static Rectangle Normalize(Point a, Point b)
    {
        // Returns the rectangle between two corners whatever the drag direction. For example,
        // (50,80) and (10,20) give X=10, Y=20, W=40, H=60.
        return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right) { Close(); return; }
        if (e.Button != MouseButtons.Left) return;
        if (windowMode)
        {
            // A click takes the highlighted area; current is empty only before the first hover.
            if (current.Width > 0 && current.Height > 0) Selected = new Rectangle(ToScreen(current.Location), current.Size);
            Close();
            return;
        }
        dragging = true;
        // Capture keeps mouse messages coming to the form even if the pointer leaves it.
        start = e.Location; current = new Rectangle(start, Size.Empty); Capture = true;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (windowMode) { HoverWindow(e.Location); return; }
        if (!dragging) return;
        Rectangle before = current;
        current = Normalize(start, e.Location);
        // The area is inflated by 3 to cover the 1-pixel white border drawn just outside current.
        var dirty = Rectangle.Union(before, current); dirty.Inflate(3, 3); Invalidate(dirty);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (!dragging || e.Button != MouseButtons.Left) return;
        dragging = false;
        // The release point is used, not the last move. A plain click gives a zero-size rectangle,
        // which Main rejects.
        Rectangle r = Normalize(start, e.Location);
        Selected = new Rectangle(ToScreen(r.Location), r.Size);
        Close();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        if (current.Width <= 0 || current.Height <= 0) return;
        // In drag mode the fill uses the key colour and cuts a clear hole. In window mode it is a
        // blue tint shown through the 35% opacity.
        using (var brush = new SolidBrush(windowMode ? Color.FromArgb(40, 90, 170) : HoleColor))
        { e.Graphics.FillRectangle(brush, current); }
        if (windowMode) using (var pen = new Pen(Color.FromArgb(59, 130, 246), 3f)) e.Graphics.DrawRectangle(pen, current.X - 2, current.Y - 2, current.Width + 3, current.Height + 3);
        else using (var pen = new Pen(Color.White, 1f)) e.Graphics.DrawRectangle(pen, current.X - 1, current.Y - 1, current.Width + 1, current.Height + 1);
    }
}
