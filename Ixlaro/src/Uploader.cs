/*
 * Talks to the sharing service through HttpWebRequest. Upload posts the PNG with the saved key as
 * a bearer token and takes the share URL from the reply. Ticket posts an empty body through Post
 * to get a browser ticket. AppToken trades a login code and verifier for a key and sends no
 * Authorization header, since no key exists yet. Replies are read with regular expressions, and
 * Explain turns a failed request into a short message.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

// 置き場に画像を送り、共有URLをもらう。
internal static class Uploader
{
    // ブラウザでログインせずにページを開くための札
    public static string Ticket(Config cfg)
    {
        try
        {
            // Any failure, whether network or a missing field, gives null, and the page then opens
            // without a ticket.
            string res = Post(cfg, "/auth/ticket", new byte[0], "application/octet-stream");
            var m = Regex.Match(res, "\"ticket\"\\s*:\\s*\"([A-Za-z0-9]+)\"");
            return m.Success ? m.Groups[1].Value : null;
        }
        catch { return null; }
    }

    // ログインの引き換え券を、appログインの鍵に替える
    public static string AppToken(Config cfg, string code, string verifier)
    {
        // The protocol flags are set for the whole process, again on every request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; // TLS1.2/1.3
        var req = (HttpWebRequest)WebRequest.Create(cfg.Endpoint.TrimEnd('/') + "/auth/app/token");
        req.Method = "POST";
        req.ContentType = "application/json";
        req.UserAgent = "Ixlaro/1.0";
        req.Timeout = 30000;
        byte[] data = Encoding.UTF8.GetBytes("{\"code\":\"" + code + "\",\"verifier\":\"" + verifier + "\"}");
        req.ContentLength = data.Length;
        using (Stream s = req.GetRequestStream()) { s.Write(data, 0, data.Length); }
        using (var res = (HttpWebResponse)req.GetResponse())
        using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
        {
            // Only a key made of snp_ followed by letters or digits is accepted; otherwise the
            // result is null.
            var m = Regex.Match(r.ReadToEnd(), "\"key\"\\s*:\\s*\"(snp_[A-Za-z0-9]+)\"");
            return m.Success ? m.Groups[1].Value : null;
        }
    }

    private static string Post(Config cfg, string path, byte[] data, string type)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        var req = (HttpWebRequest)WebRequest.Create(cfg.Endpoint.TrimEnd('/') + path);
        req.Method = "POST";
        req.ContentType = type;
        req.UserAgent = "Ixlaro/1.0";
        req.Headers["Authorization"] = "Bearer " + cfg.Key;
        req.Timeout = 30000;
        req.ContentLength = data.Length;
        using (Stream s = req.GetRequestStream()) { s.Write(data, 0, data.Length); }
        // GetResponse throws WebException on error statuses, which Ticket catches.
        using (var res = (HttpWebResponse)req.GetResponse())
        using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            return r.ReadToEnd();
    }

    // 「なぜ届かなかったか」を一言にする(人の暮らしの言葉で)
    public static string Explain(WebException e)
    {
        var res = e.Response as HttpWebResponse;
        if (res == null) return "ネットにつながりません。通信を確認してください";
        string body = "";
        // The error body is read from the exception's response. A read failure leaves it empty,
        // and the status-code messages below are used instead.
        try { using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) body = r.ReadToEnd(); }
        catch { }
        var m = Regex.Match(body, "\"message\"\\s*:\\s*\"([^\"]+)\"");
        if (m.Success) return m.Groups[1].Value; // 置き場が言った理由をそのまま
        int code = (int)res.StatusCode;
        if (code == 401) return "ログインが切れました。もう一度ログインしてください";
        // A 403 body of 1 to 79 characters is shown as it is.
        if (code == 403) return body.Length > 0 && body.Length < 80 ? body : "このアカウントは使えません（止められているか、ログインが外れています）";
        if (code == 507) return "置き場が満杯です";
        return "エラー " + code;
    }

    public static string Upload(Config cfg, byte[] png)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; // TLS1.2/1.3
        var req = (HttpWebRequest)WebRequest.Create(cfg.Endpoint.TrimEnd('/') + "/upload");
        req.Method = "POST";
        req.ContentType = "image/png";
        req.UserAgent = "Ixlaro/1.0";
        req.Headers["Authorization"] = "Bearer " + cfg.Key;
        req.Timeout = 30000;
        req.ContentLength = png.Length;
        using (Stream s = req.GetRequestStream()) { s.Write(png, 0, png.Length); }
        using (var res = (HttpWebResponse)req.GetResponse())
        using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
        {
            string body = r.ReadToEnd();
            var m = Regex.Match(body, "\"url\"\\s*:\\s*\"([^\"]+)\"");
            // A success reply without a url field becomes a plain Exception, which Publish's
            // general catch reports.
            if (!m.Success) throw new Exception("置き場の返事が読めません");
            return m.Groups[1].Value;
        }
    }
}
