/*
 * Holds the per-user settings and keeps them in config.json inside DataDir. Load pulls each value
 * out with a regular expression instead of a JSON parser, and Save writes keys back by string
 * concatenation. Only flat string values and options set to false round-trip.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

// config.jsonの読み書き。置く場所は、exeと同じ場所(持ち歩き用)か、無ければ %APPDATA%\Ixlaro。
internal class Config
{
    public string Endpoint = DefaultEndpoint; // 通常利用では変えない
    public bool OpenBrowser = true; // 共有のあと、届け先のページをブラウザで開く
    public bool SaveLocal = true;   // 撮った画像をピクチャ\Screenshotsにも残す
    public string Key;              // 持ち主の鍵(secretのみ。パスワードは絶対に入れない)
    public string OwnerMark;
    public const string DefaultEndpoint = "https://share.example";
    public const string OldEndpoint = "https://old-share.example";

    public static string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    /// <summary>
    /// DataDir is worked out again on every access, so placing config.json beside the exe moves all
    /// later reads and writes there.
    /// </summary>
    public static string DataDir
    {
        get
        {
            // 持ち歩き用(exeと同じ場所にconfig.jsonがある)ならそこ、なければ %APPDATA%\Ixlaro
            if (File.Exists(Path.Combine(AppDir, "config.json"))) return AppDir;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixlaro");
        }
    }

    public bool HasKey { get { return !string.IsNullOrEmpty(Key); } }

    public static Config Load()
    {
        var cfg = new Config();
        string path = Path.Combine(DataDir, "config.json");
        // A missing file gives defaults with a null Key, which HasKey reports as having no key.
        if (!File.Exists(path)) return cfg;
        string t = File.ReadAllText(path, Encoding.UTF8);
        cfg.Endpoint = Get(t, "endpoint") ?? DefaultEndpoint;
        if (!cfg.Endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !cfg.Endpoint.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
            cfg.Endpoint = DefaultEndpoint;
        cfg.Key = Get(t, "key");
        cfg.OwnerMark = Get(t, "owner_mark");
        // Options can only be switched off: if the entry is absent or true, the default true
        // stays.
        if (Regex.IsMatch(t, "\"open_browser\"\\s*:\\s*false")) cfg.OpenBrowser = false;
        if (Regex.IsMatch(t, "\"save_local\"\\s*:\\s*false")) cfg.SaveLocal = false;
        return cfg;
    }

    public void Save()
    {
        Directory.CreateDirectory(DataDir);
        var sb = new StringBuilder();
        sb.Append("{\n");
        sb.Append("  \"endpoint\": \"" + Endpoint + "\",\n");
        sb.Append("  \"key\": \"" + Key + "\"");
        if (OwnerMark != null) sb.Append(",\n  \"owner_mark\": \"" + OwnerMark + "\"");
        if (!OpenBrowser) sb.Append(",\n  \"open_browser\": false");
        if (!SaveLocal) sb.Append(",\n  \"save_local\": false");
        sb.Append("\n}\n");
        // Written as UTF-8 without a BOM.
        File.WriteAllText(Path.Combine(DataDir, "config.json"), sb.ToString(), new UTF8Encoding(false));
    }

    private static string Get(string text, string name)
    {
        // Returns the first quoted value for name. A value containing a quote, or a value that
        // isn't a string, yields null or a cut-off result.
        var m = Regex.Match(text, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }
}
