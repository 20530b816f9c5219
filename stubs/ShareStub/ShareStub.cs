/*
 * Stand-in for the sharing service (stubs/): the few calls that Uploader.cs and Updater.cs make,
 * answered from what was sent and kept in memory. Start: mono ShareStub.exe <port> <download folder>
 * It listens on http://127.0.0.1:<port>/ only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal class ShareStub
{
    private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    private readonly HttpListener listener = new HttpListener();
    private readonly string baseUrl, downloads;
    private readonly Dictionary<string, string> challenges = new Dictionary<string, string>(); // code → challenge
    private readonly HashSet<string> keys = new HashSet<string>();
    private readonly Dictionary<string, byte[]> pictures = new Dictionary<string, byte[]>();
    private readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();

    public ShareStub(int port, string downloadDir)
    {
        baseUrl = "http://127.0.0.1:" + port;
        downloads = downloadDir;
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop() { listener.Close(); }

    private static void Main(string[] args)
    {
        new ShareStub(int.Parse(args[0]), args.Length > 1 ? args[1] : ".");
        Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/");
        Thread.Sleep(Timeout.Infinite);
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext c;
            try { c = listener.GetContext(); } catch { return; }
            try { lock (this) Answer(c.Request, c.Response); }
            catch (Exception e) { Reply(c.Response, 500, "application/json", "{\"message\":\"" + e.GetType().Name + "\"}"); }
        }
    }

    private string Random(int n)
    {
        var b = new byte[n];
        rng.GetBytes(b);
        var sb = new StringBuilder();
        foreach (byte x in b) sb.Append(Letters[x % Letters.Length]);
        return sb.ToString();
    }

    private static string Field(string json, string name)
    {
        var m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : "";
    }

    private void Answer(HttpListenerRequest req, HttpListenerResponse res)
    {
        string path = req.Url.AbsolutePath;
        byte[] body;
        using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }
        string auth = req.Headers["Authorization"] ?? "";
        bool known = auth.StartsWith("Bearer ") && keys.Contains(auth.Substring(7));

        if (req.HttpMethod == "GET" && path == "/auth/app")
        {
            string challenge = req.QueryString["challenge"];
            if (string.IsNullOrEmpty(challenge)) { Reply(res, 400, "text/plain", "challenge がありません"); return; }
            string code = Random(8);
            challenges[code] = challenge;
            Reply(res, 200, "text/html; charset=utf-8",
                "<html><body><p>アプリに次のコードを貼ってください</p><h1 id=\"code\">" + code + "</h1></body></html>");
        }
        else if (req.HttpMethod == "POST" && path == "/auth/app/token")
        {
            string json = Encoding.UTF8.GetString(body), code = Field(json, "code"), challenge;
            if (!challenges.TryGetValue(code, out challenge) || challenge != Challenge(Field(json, "verifier")))
            {
                Reply(res, 400, "application/json", "{\"message\":\"コードが違うか、もう使われています\"}");
                return;
            }
            challenges.Remove(code);
            string key = "snp_" + Random(32);
            keys.Add(key);
            Reply(res, 200, "application/json", "{\"key\":\"" + key + "\"}");
        }
        else if (req.HttpMethod == "POST" && path == "/upload")
        {
            if (!known) { Reply(res, 401, "text/plain", ""); return; }
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (body.Length < sig.Length || !StartsWith(body, sig))
            {
                Reply(res, 400, "application/json", "{\"message\":\"PNG ではありません\"}");
                return;
            }
            string id = (Random(1)[0] % 10) + Random(22);
            pictures[id] = body;
            Reply(res, 200, "application/json", "{\"url\":\"" + baseUrl + "/" + id + "\"}");
        }
        else if (req.HttpMethod == "POST" && path == "/auth/ticket")
        {
            if (!known) { Reply(res, 401, "text/plain", ""); return; }
            Reply(res, 200, "application/json", "{\"ticket\":\"" + Random(32) + "\"}");
        }
        else if (req.HttpMethod == "GET" && path.StartsWith("/download/"))
        {
            string file = Path.Combine(downloads, Path.GetFileName(path.Substring(10)));
            if (!File.Exists(file)) { Reply(res, 404, "text/plain", "ありません"); return; }
            Reply(res, 200, "application/octet-stream", File.ReadAllBytes(file));
        }
        else if (req.HttpMethod == "GET" && pictures.ContainsKey(path.TrimStart('/')))
            Reply(res, 200, "image/png", pictures[path.TrimStart('/')]);
        else
            Reply(res, 404, "text/plain", "ありません");
    }

    // base64url(SHA-256(verifier)), no padding
    internal static string Challenge(string verifier)
    {
        using (var sha = SHA256.Create())
            return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static bool StartsWith(byte[] data, byte[] head)
    {
        for (int i = 0; i < head.Length; i++) if (data[i] != head[i]) return false;
        return true;
    }

    private static void Reply(HttpListenerResponse res, int status, string type, string text)
    {
        Reply(res, status, type, Encoding.UTF8.GetBytes(text));
    }

    private static void Reply(HttpListenerResponse res, int status, string type, byte[] data)
    {
        res.StatusCode = status;
        res.ContentType = type;
        res.ContentLength64 = data.Length;
        res.OutputStream.Write(data, 0, data.Length);
        res.Close();
    }
}
