/*
 * Checks a published update manifest and, when it announces a newer version with a valid RSA
 * signature, downloads the executable and swaps it into place beside the running one. CheckDaily
 * is the entry point: it runs at most once per local calendar day, first tries MoveEndpoint to
 * switch a saved old base address, then calls Check. Every download goes through GetBytes, which
 * follows redirects by hand, accepts only allowed hosts and caps the byte count. A Refused
 * exception carries download and host rejections back to Check, and Note appends each outcome to a
 * log file without ever throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// 新しい版があるかを見て、あれば Ixlaro.exe を入れ替える。
/// 置き場の住所（endpoint）の引っ越しにも対応する。
/// </summary>
internal static class Updater
{
    /// <summary>この exe の出どころが作った署名の公開鍵（RSA 3072）</summary>
    private const string UpdateKey =
        "<RSAKeyValue><Modulus>lM3NQHxHo7a1BwOAWMHxPdSDhV6dBF/DGUTRhVKX2XOY+CRQZnGkTLA+Hh+ZOu9UtSX92UPev1B0yTOx" +
        "zP8zvvIvFd00TIArRvFVtX9Wr5CpzGJVozAjp2H37rCa2VcTgs+HXbRxuN83riplRA65neGr/SJ7Hzyyd+BwTw83NwWZxiWw" +
        "kfa60h6RWI5R2X9tfxLe6tMq9yATU/wdoNixNu0pS2h29NLfDVFxuSjMTJ/ibjD/wyuOfyvnJ7sbnphmNPGhNOyXRor3oczc" +
        "0UVrRA2dQPIIqkDe3uvm9POSkv/wpsWe2cwYPUgLIdUZ9l2RgPbwA2pZC8EwMe9qkq2MR15E1vn1tbdL0hhfMrq8wcE+uMXQ" +
        "KkDNW5F88lf2sVQ3bCZxAEMHAMvdkHWEa7Pta6yAxE4iyGXmVHUznigrPG5itm6CKj5LhOimrbni6094p1oYYZGNHRvoSiYm" +
        "RU2k6alUljgoJY7gzy9hBiTIpiY20ruZAYMyuGositEfZtZN</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>version.json の大きさの上限</summary>
    private const int MaxInfoBytes = 64 * 1024;
    /// <summary>入れ替える exe の上限（20MB）</summary>
    private const int MaxExeBytes = 20 * 1024 * 1024;

    /// <summary>今動いている版（assembly の version → ビルドした版）</summary>
    public static Version Current
    {
        get { return Assembly.GetExecutingAssembly().GetName().Version; }
    }

    private static string ExePath
    {
        get { return Assembly.GetExecutingAssembly().Location; }
    }

    private static string OldPath
    {
        get { return Path.Combine(Path.GetDirectoryName(ExePath), "Ixlaro.old.exe"); }
    }

    /// <summary>前の起動が残していた逃がし先を片づける</summary>
    public static void CleanUp()
    {
        // Each deletion has its own try so a locked leftover from the last swap does not stop the
        // other one from being removed.
        try { if (File.Exists(OldPath)) File.Delete(OldPath); } catch { }
        try
        {
            string work = Path.Combine(Path.GetDirectoryName(ExePath), "Ixlaro.new.exe");
            if (File.Exists(work)) File.Delete(work);
        }
        catch { }
    }

    /// <summary>1日に1回だけ確認する</summary>
    public static void CheckDaily(Config cfg)
    {
        try
        {
            // The date mark is written before any network work, so a check that fails or throws
            // still counts for today and is tried again tomorrow.
            string mark = Path.Combine(Config.DataDir, "update_check.txt");
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            if (File.Exists(mark))
            {
                string last = File.ReadAllText(mark).Trim();
                // Only an exact match with today's date skips the check; an empty or unreadable
                // mark leads to a new check.
                if (last == today) return;
            }
            Directory.CreateDirectory(Config.DataDir);
            File.WriteAllText(mark, today);
            // The endpoint move runs first so that Check reads cfg.Endpoint after any change.
            MoveEndpoint(cfg);          // 張る先が引っ越していたら、先に引っ越す
            Check(cfg);
        }
        catch (Exception e)
        {
            // 確認できないことで表示を止めない。次の日にまた聞く
            Note("確認できませんでした: " + e.Message);
        }
    }

    public static bool MoveEndpoint(Config cfg)
    {
        // Convenience overload that passes the default base address to the overload below.
        return MoveEndpoint(cfg, Config.DefaultEndpoint);
    }

    /// <summary>
    /// 旧置き場を見ているときだけ、新しい住所が確かに応えることを確かめてから
    /// 住所（endpoint）を書き替えて保存する。
    /// </summary>
    public static bool MoveEndpoint(Config cfg, string target)
    {
        try
        {
            // Trailing slashes and letter case are ignored, so an old address saved with a
            // trailing slash still matches; any other endpoint leaves the config untouched.
            if (!string.Equals(cfg.Endpoint.TrimEnd('/'), Config.OldEndpoint, StringComparison.OrdinalIgnoreCase))
                return false;   // 旧置き場を見ていなければ動かさない

            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;   // TLS 1.2 と TLS 1.3
            // The new address must serve a manifest within MaxInfoBytes before it is saved, so a
            // target that is not ready keeps the old endpoint and the move is tried again another
            // day.
            string json = Encoding.UTF8.GetString(GetBytes(
                target.TrimEnd('/') + "/download/version.json", 10000, MaxInfoBytes));
            // Only the shape of the version and sha256 fields is checked here; the signature is
            // checked later by Check.
            if (!Regex.IsMatch(json, "\"version\"\\s*:\\s*\"\\d+\\.\\d+\\.\\d+\\.\\d+\"")
                || !Regex.IsMatch(json, "\"sha256\"\\s*:\\s*\"[0-9a-f]{64}\""))
                return false;   // 書かれた仕方で届くのを待つ
            cfg.Endpoint = target.TrimEnd('/');
            cfg.Save();
            Note("置き場の住所を " + cfg.Endpoint + " に変えました（前の住所の画像URLもそのまま見られます）");
            return true;
        }
        catch (Exception e)
        {
            Note("新しい住所はまだ使えません: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// いま公開されている版より新しければ、入れ替えて true を返す。
    /// </summary>
    public static bool Check(Config cfg)
    {
        // This is set again here because Check can also be called directly, without MoveEndpoint
        // running first.
        ServicePointManager.SecurityProtocol =
            SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;   // TLS 1.2 と TLS 1.3
        string baseUrl = cfg.Endpoint.TrimEnd('/');
        // A plain-http endpoint is accepted only for the local loopback address with an explicit
        // port; anything else returns false before any request is made.
        if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !baseUrl.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
            return false;     // 寝言のような置き場には行かない

        try
        {
            string json = Encoding.UTF8.GetString(GetBytes(baseUrl + "/download/version.json", 10000, MaxInfoBytes));
            Match mv = Regex.Match(json, "\"version\"\\s*:\\s*\"(\\d+\\.\\d+\\.\\d+\\.\\d+)\"");
            Match ms = Regex.Match(json, "\"sha256\"\\s*:\\s*\"([0-9a-f]{64})\"");
            // The size pattern takes 1 to 10 digits with no leading zero, so the value always fits
            // in a long for the parse below.
            Match mz = Regex.Match(json, "\"size\"\\s*:\\s*([1-9]\\d{0,9})\\b");
            Match mg = Regex.Match(json, "\"sig\"\\s*:\\s*\"([A-Za-z0-9+/=]+)\"");
            // A missing sig does not fail here, so an unsigned but newer manifest still gets its
            // own log line further down.
            if (!mv.Success || !ms.Success || !mz.Success)
                return false;     // 書き方が違うものは更新とは見ない

            Version latest = new Version(mv.Groups[1].Value);
            if (latest <= Current) return false;     // 今がいちばん新しい

            if (!mg.Success)
            {
                Note("更新 " + mv.Groups[1].Value + " に署名が無いので入れ替えませんでした");
                return false;
            }
            // The signed text is a fixed first line followed by version, hash and size, joined
            // with \n, so changing any one of the three makes the signature fail.
            string signed = "ixlaro-update-v1\n" + mv.Groups[1].Value + "\n"
                          + ms.Groups[1].Value + "\n" + mz.Groups[1].Value;
            if (!Verify(signed, mg.Groups[1].Value))
            {
                Note("更新 " + mv.Groups[1].Value + " の署名が合わないので入れ替えませんでした");
                return false;
            }

            // Checking the size against MaxExeBytes before the (int) cast keeps the cast in range;
            // for example, 25000000 exceeds 20971520 and is refused without downloading.
            long exeSize = long.Parse(mz.Groups[1].Value);
            if (exeSize > MaxExeBytes)
            {
                Note("更新が大きすぎる（" + exeSize + " バイト）ので取りませんでした");
                return false;
            }
            // exe は大きいので長めに待つ
            byte[] bytes = GetBytes(baseUrl + "/download/Ixlaro.exe", 60000, (int)exeSize);

            // The hash is built as lowercase hex without dashes to match the manifest pattern,
            // which only allows 0-9a-f.
            string hash;
            using (SHA256 sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            // Besides the hash and the exact declared size, the file must be at least 1024 bytes
            // and begin with a fixed two-byte pair before it is allowed to replace the executable.
            if (hash != ms.Groups[1].Value || bytes.Length != exeSize
                || bytes.Length < 1024 || bytes[0] != 0x4d || bytes[1] != 0x5a)
            {
                Note("届いた更新の中身が合わないので入れ替えませんでした");
                return false;
            }

            // 動いている exe は消せないので、脇に書いてから名前を入れ替える
            string dir = Path.GetDirectoryName(ExePath);
            string work = Path.Combine(dir, "Ixlaro.new.exe");
            // The full new file is written under a work name first, so a failed write never
            // touches the current executable.
            File.WriteAllBytes(work, bytes);

            try { if (File.Exists(OldPath)) File.Delete(OldPath); } catch { }
            // If this move fails, the exception leaves Check with the executable still in place
            // and only the work file left over, which CleanUp later removes.
            File.Move(ExePath, OldPath);          // 今のは OldPath に逃がす
            try
            {
                File.Move(work, ExePath);         // 新しいのを本来の名前へ
            }
            catch
            {
                // 入れ替えられなかったので、逃がしたのを戻す
                try { File.Move(OldPath, ExePath); }
                catch { }
                try { File.Delete(work); }        // 作業ファイルも残さない
                catch { }
                throw;
            }
            // OldPath is left in place after a successful swap because the running process still
            // uses that file; CleanUp deletes it on a later run.
            if (!File.Exists(ExePath))
            {
                try { File.Move(OldPath, ExePath); }
                catch { }
                throw new IOException("入れ替えの後に Ixlaro.exe が見つからないので元に戻しました");
            }

            Note("新しい版 " + mv.Groups[1].Value + " に入れ替えました（次の起動から）");
            return true;
        }
        catch (Refused v)
        {
            // 届いたものが条件を満たさなかった。確認は明日またやる
            Note(v.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns false instead of throwing for bad base64, a signature of the wrong length, a key of
    /// the wrong size or a failed verification.
    /// </summary>
    private static bool Verify(string text, string sigBase64)
    {
        try
        {
            byte[] sig = Convert.FromBase64String(sigBase64);
            if (sig.Length != 384) return false;            // RSA 3072 の署名は 384 バイト
            // The ephemeral key flag and PersistKeyInCsp = false keep the imported public key out
            // of any persistent key container.
            CspParameters cp = new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey };
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cp))
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(UpdateKey);               // 下で 3072 ビットかを見る
                if (rsa.KeySize != 3072) return false;
                return rsa.VerifyData(Encoding.UTF8.GetBytes(text), "SHA256", sig);
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// 取りに行ってよい相手。置き場（https）と、手元での試験用の 127.0.0.1（http）だけ。
    /// </summary>
    private static bool TrustedHost(Uri u)
    {
        // Scheme and host must match together, so the allowed host over plain http is rejected.
        if (u.Scheme == Uri.UriSchemeHttps
            && string.Equals(u.Host, new Uri(Config.DefaultEndpoint).Host, StringComparison.OrdinalIgnoreCase))
            return true;
        if (u.Scheme == Uri.UriSchemeHttp && u.Host == "127.0.0.1") return true;
        return false;
    }

    /// <summary>
    /// 認めた相手からだけ、上限までのバイトを取る。転送は自分で追い、行き先を確かめる。
    /// </summary>
    private static byte[] GetBytes(string url, int timeout, int maxBytes)
    {
        Uri uri = new Uri(url);
        // Hops 0 to 5 allow the first request plus five redirects; a sixth redirect ends the loop
        // and reaches the Refused below.
        for (int hop = 0; hop <= 5; hop++)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
            req.UserAgent = "Ixlaro/" + Current;
            req.Timeout = timeout;
            req.ReadWriteTimeout = timeout;
            // Automatic redirects are off so that every Location is checked by TrustedHost before
            // it is requested.
            req.AllowAutoRedirect = false;
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
            {
                int status = (int)res.StatusCode;
                if (status == 301 || status == 302 || status == 303 || status == 307 || status == 308)
                {
                    string loc = res.Headers["Location"];
                    if (string.IsNullOrEmpty(loc))
                        throw new Refused("転送先が書かれていないので取りませんでした");
                    // Location is resolved against the current URI, so a relative redirect stays
                    // on the same host.
                    Uri next = new Uri(uri, loc);
                    if (!TrustedHost(next))
                        throw new Refused("知らない相手（" + next.Host + "）へ転送されたので取りませんでした");
                    uri = next;
                    continue;
                }
                if (!TrustedHost(res.ResponseUri))
                    throw new Refused("知らない相手（" + res.ResponseUri.Host + "）から届いたので取りませんでした");
                // ContentLength is -1 when the server does not declare a length, so this check
                // passes and the read loop below enforces the cap.
                if (res.ContentLength > maxBytes)
                    throw new Refused("大きすぎる（" + res.ContentLength + " バイト）ので取りませんでした");

                using (Stream input = res.GetResponseStream())
                using (MemoryStream buffer = new MemoryStream())
                {
                    byte[] chunk = new byte[81920];
                    int read;
                    while ((read = input.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        // The cap is checked before each write; for example, with a 65536-byte
                        // limit, 61440 bytes already buffered plus an 8192-byte chunk makes 69632,
                        // and the download stops.
                        if (buffer.Length + read > maxBytes)
                            throw new Refused("上限（" + maxBytes + " バイト）を超えて届いたので、取るのを止めました（大きすぎる）");
                        buffer.Write(chunk, 0, read);
                    }
                    return buffer.ToArray();
                }
            }
        }
        throw new Refused("転送が多すぎるので取りませんでした");
    }

    /// <summary>更新の経過を update.log に書き足す。書けなくても止めない</summary>
    private static void Note(string msg)
    {
        // A failure to log is swallowed, so callers can use Note inside their own catch blocks
        // without risk of a second exception.
        try
        {
            Directory.CreateDirectory(Config.DataDir);
            File.AppendAllText(Path.Combine(Config.DataDir, "update.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine, Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Used only for rejections raised by this class, so Check can tell them apart from IO and
    /// network exceptions.
    /// </summary>
    private class Refused : Exception
    {
        public Refused(string m) : base(m) { }
    }
}
