/*
 * Appends one CSV row per upload attempt to upload_log.csv in DataDir. A new file gets a header
 * row and a UTF-8 BOM; appends add no BOM. Any error is swallowed.
 */
using System;
using System.IO;
using System.Text;

// 投稿の記録。1行1投稿。
internal static class Log
{
    public static void Append(string when, string file, string url, string note)
    {
        try
        {
            Directory.CreateDirectory(Config.DataDir);
            string path = Path.Combine(Config.DataDir, "upload_log.csv");
            bool isNew = !File.Exists(path);
            using (var sw = new StreamWriter(path, true, new UTF8Encoding(isNew)))
            {
                if (isNew) sw.WriteLine("日時,手元ファイル,URL,備考");
                sw.WriteLine(when + "," + file + "," + url + "," + note.Replace(",", " "));
            }
        }
        catch { }
    }
}
