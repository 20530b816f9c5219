/*
 * --uninstall: removes what the installer and the program wrote for this user. config.json and the
 * logs in Config.DataDir stay, so a later install finds the login.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Uninstaller
{
    /// <summary>
    /// With quiet set, both message boxes are skipped, so nothing waits for the user; otherwise any
    /// answer but Yes ends the method before anything is deleted.
    /// </summary>
    public static void Run(bool quiet)
    {
        if (!quiet && MessageBox.Show("Snapla をこのパソコンから削除しますか？\nログインなどの設定は残ります。", "Snapla の削除",
                                      MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        string[] links =
        {
            Path.Combine(programs, "Snapla.lnk"),
            Path.Combine(programs, "Snapla の設定.lnk"),
            Path.Combine(programs, "Ixlaro の設定.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Snapla.lnk"),
        };
        // 無いもの、消せないものがあっても、ほかは消す
        foreach (string lnk in links) { try { File.Delete(lnk); } catch { } }
        // The false argument makes a missing key no error, so a second uninstall or a
        // never-registered protocol key passes silently.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Snapla", false); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\ixlaro", false); } catch { }
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Snapla");
        if (Directory.Exists(dir))
        {
            // Windows は動いている exe を消させないので、この処理が終わるのを待ってから消す
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // PowerShell waits for this process id and then removes the folder.
                // SilentlyContinue lets it go on if the process has already ended, and doubling
                // each ' keeps a quote in the path from ending the single-quoted literal.
                string cmd = "Wait-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '"
                           + dir.Replace("'", "''") + "' -Recurse -Force";
                try { Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -WindowStyle Hidden -Command \"" + cmd + "\"") { UseShellExecute = false, CreateNoWindow = true }); } catch { }
            }
            else
            {
                // Elsewhere the folder is deleted at once, so it is already gone when Run returns,
                // which the uninstall test checks.
                try { Directory.Delete(dir, true); } catch { }
            }
        }
        if (!quiet) MessageBox.Show("Snapla を削除しました。", "Snapla の削除");
    }
}
