using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

static class Installer {
    const string Feed = "https://updates.example/downloads/messenger-plus/update.json";
    const string PackageUrl = "https://updates.example/downloads/messenger-plus/MessengerPlus-Chrome.zip";
    public static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MessengerPlus");
    public static readonly string Target = Path.Combine(Root, "extension");
    public static readonly string AppPath = Path.Combine(Root, "MessengerPlus-Setup.exe");
    const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    public static JavaScriptSerializer Json = new JavaScriptSerializer();

    public static Dictionary<string, object> Parse(string text) {
        return Json.Deserialize<Dictionary<string, object>>(text);
    }

    public static string Str(Dictionary<string, object> o, string k) {
        return o.ContainsKey(k) ? Convert.ToString(o[k]) : "";
    }

    public static byte[] Resource(string name) {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }

    public static string Hash(byte[] b) {
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }
    }

    public static void VerifyDigest(byte[] bytes, string digest) {
        if ("sha256:" + Hash(bytes) != digest.ToLowerInvariant()) {
            throw new Exception("SHA-256 驗證失敗，已保留原版。");
        }
    }

    public static Version VersionOf(string value) {
        Version v;
        if (!Version.TryParse(value.TrimStart('v'), out v)) throw new Exception("版本格式不正確");
        return v;
    }

    public static string Installed() {
        try {
            Dictionary<string, object> m = Parse(File.ReadAllText(Path.Combine(Target, "manifest.json")));
            return Str(m, "version");
        } catch {}
        return "未安裝";
    }

    public static void Safe(string path) {
        string full = Path.GetFullPath(path);
        if (!full.Equals(Root, StringComparison.OrdinalIgnoreCase) &&
            !full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
            throw new Exception("安裝路徑超出範圍");
        }
        string cursor = full;
        while (!String.IsNullOrEmpty(cursor)) {
            if (Directory.Exists(cursor) || File.Exists(cursor)) {
                FileAttributes a = File.GetAttributes(cursor);
                if ((a & FileAttributes.ReparsePoint) != 0) throw new Exception("安裝路徑不可使用連結或重新解析點");
            }
            cursor = Path.GetDirectoryName(cursor);
        }
    }

    static void Delete(string path) {
        Safe(path);
        if (Directory.Exists(path)) {
            foreach (string item in Directory.GetFileSystemEntries(path, "*", SearchOption.AllDirectories)) Safe(item);
            Directory.Delete(path, true);
        }
    }

    public static bool Automatic() {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
            return key != null && Convert.ToString(key.GetValue("MessengerPlusUpdater")) == "\"" + AppPath + "\" --background";
    }

    public static void SetAutomatic(bool value) {
        if (value && !File.Exists(AppPath)) {
            throw new Exception("請先安裝插件，再啟用自動更新。");
        }
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)) {
            if (value) key.SetValue("MessengerPlusUpdater", "\"" + AppPath + "\" --background");
            else key.DeleteValue("MessengerPlusUpdater", false);
        }
        if (value) {
            Process.Start(new ProcessStartInfo(AppPath, "--background") { UseShellExecute = false, CreateNoWindow = true });
        }
    }

    public static void Log(string text) {
        try {
            Safe(Root);
            Directory.CreateDirectory(Root);
            string path = Path.Combine(Root, "update.log");
            Safe(path);
            if (File.Exists(path) && new FileInfo(path).Length > 200000) File.WriteAllText(path, "");
            File.AppendAllText(path, DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
        } catch {}
    }

    public static void ValidateUrl(string url) {
        if (url != Feed && url != PackageUrl) throw new Exception("更新來源不正確，已停止下載。");
    }

    static async Task<byte[]> Download(string url, int limit) {
        ValidateUrl(url);
        using (HttpClientHandler h = new HttpClientHandler())
        using (HttpClient c = new HttpClient(h))
        using (CancellationTokenSource cancel = new CancellationTokenSource(TimeSpan.FromSeconds(60))) {
            h.AllowAutoRedirect = false;
            c.DefaultRequestHeaders.UserAgent.ParseAdd("MessengerPlus-Installer/1.0.3");
            using (HttpResponseMessage r = await c.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel.Token)) {
                r.EnsureSuccessStatusCode();
                if (r.StatusCode != HttpStatusCode.OK) throw new Exception("更新伺服器回應異常");
                if (r.Content.Headers.ContentLength > limit) throw new Exception("下載檔案超過大小限制");
                using (Stream s = await r.Content.ReadAsStreamAsync())
                using (MemoryStream m = new MemoryStream()) {
                    byte[] block = new byte[32768]; int read;
                    while ((read = await s.ReadAsync(block, 0, block.Length, cancel.Token)) > 0) {
                        if (m.Length + read > limit) throw new Exception("下載檔案超過大小限制");
                        m.Write(block, 0, read);
                    }
                    return m.ToArray();
                }
            }
        }
    }

    public static async Task<string> Update(Action<string> progress) {
        Safe(Root);
        Directory.CreateDirectory(Root);
        string lockPath = Path.Combine(Root, "update.lock"), coolPath = Path.Combine(Root, "next-check.txt");
        Safe(lockPath); Safe(coolPath);
        FileStream gate;
        try {
            gate = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        } catch (IOException) {
            return "另一個更新檢查正在進行，請稍候。";
        }
        using (gate) {
        DateTime next;
        if (File.Exists(coolPath) && DateTime.TryParse(File.ReadAllText(coolPath), null, System.Globalization.DateTimeStyles.RoundtripKind, out next) && next > DateTime.UtcNow) {
            return "近期已檢查更新，請於 " + next.ToLocalTime().ToString("HH:mm") + " 後再試。";
        }
        File.WriteAllText(coolPath, DateTime.UtcNow.AddHours(1).ToString("o"));
        progress("檢查官網最新正式版…");
        byte[] raw = await Download(Feed, 16384);
        Dictionary<string, object> m = Parse(Encoding.UTF8.GetString(raw));
        if (Str(m, "schema") != "1") throw new Exception("更新資訊格式不支援");
        Version version = VersionOf(Str(m, "version"));
        string url = Str(m, "url"), digest = Str(m, "sha256");
        ValidateUrl(url);
        int size;
        if (url != PackageUrl || !Int32.TryParse(Str(m, "size"), out size) || size < 1 || size > 20971520 ||
            !Regex.IsMatch(digest, "^[a-fA-F0-9]{64}$")) {
            throw new Exception("下載資訊不正確");
        }
        if (VersionOf(Installed()) >= version) {
            File.WriteAllText(coolPath, DateTime.UtcNow.AddHours(6).ToString("o"));
            return "目前版本 " + Installed() + "，不需要更新。";
        }
        progress("下載並驗證 " + version + "…");
        byte[] bytes = await Download(url, size);
        if (bytes.Length != size) throw new Exception("下載大小不符，已保留原版。");
        VerifyDigest(bytes, "sha256:" + digest);
        progress("套用更新…");
        await Task.Run(delegate { Apply(bytes, version.ToString()); });
        File.WriteAllText(coolPath, DateTime.UtcNow.AddHours(6).ToString("o"));
        return "已更新至 " + Installed() + "。請重新整理 Facebook；舊插件首次需在 Chrome 重新載入。";
        }
    }

    public static void Apply(byte[] bytes, string expected) {
        Safe(Root);
        Directory.CreateDirectory(Root);
        string outer = Path.Combine(Root, "install.lock"), stage = Path.Combine(Root, "stage-" + Guid.NewGuid().ToString("N")), previous = Path.Combine(Root, "previous");
        Safe(outer); Safe(stage);
        using (FileStream gate = new FileStream(outer, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
        Directory.CreateDirectory(stage);
        try {
            long total = 0;
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (ZipArchive archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read)) {
                if (archive.Entries.Count > 200) throw new Exception("ZIP 項目數量異常");
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    string n = entry.FullName.Replace('\\', '/');
                    if (n == "extension/") continue;
                    if (!n.StartsWith("extension/", StringComparison.Ordinal) || n.EndsWith("/") || n.Contains(":") ||
                        n.Split('/').Any(x => x == ".." || x == "." || x == "") || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) {
                        throw new Exception("ZIP 含有不合法路徑");
                    }
                    string rel = n.Substring(10);
                    if (!names.Add(rel)) throw new Exception("ZIP 有重複檔案");
                    total += entry.Length;
                    if (total > 20971520) throw new Exception("ZIP 解壓縮超過大小限制");
                    string dest = Path.GetFullPath(Path.Combine(stage, rel));
                    if (!dest.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("ZIP 路徑錯誤");
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    entry.ExtractToFile(dest);
                }
            }
            Dictionary<string, object> nextManifest = Parse(File.ReadAllText(Path.Combine(stage, "manifest.json")));
            Dictionary<string, object> embedded = Parse(Encoding.UTF8.GetString(Resource("manifest.json")));
            string version = Str(nextManifest, "version");
            VersionOf(version);
            if (Str(nextManifest, "key") != Str(embedded, "key") || Str(nextManifest, "manifest_version") != "3" ||
                !Str(nextManifest, "name").StartsWith("Messenger Plus") || expected != null && version != expected) {
                throw new Exception("插件身分或版本不符，已保留原版。");
            }
            foreach (string file in new[] { "model.js", "content.js", "background.js", "sync.js", "popup.html" }) {
                if (!File.Exists(Path.Combine(stage, file))) throw new Exception("插件檔案不完整");
            }
            Version current;
            if (Version.TryParse(Installed(), out current) && current > VersionOf(version)) {
                throw new Exception("本機已有較新版本，不會降版。");
            }
            File.WriteAllText(Path.Combine(stage, "managed-install.json"),
                Json.Serialize(new { product = "MessengerPlus", version = version }));
            Safe(Target); Safe(previous);
            Delete(previous);
            bool had = Directory.Exists(Target);
            if (had) Directory.Move(Target, previous);
            try {
                Directory.Move(stage, Target);
            } catch {
                if (had && !Directory.Exists(Target)) Directory.Move(previous, Target);
                throw;
            }
            Log("Installed " + version);
        } finally {
            Delete(stage);
        }
        }
    }

    public static void Rollback() {
        Safe(Target);
        string previous = Path.Combine(Root, "previous");
        Safe(previous);
        if (!Directory.Exists(previous)) throw new Exception("沒有上一版可回復。");
        Safe(Path.Combine(Root, "install.lock"));
        using (FileStream gate = new FileStream(Path.Combine(Root, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
        string failed = Path.Combine(Root, "stage-" + Guid.NewGuid().ToString("N"));
        Directory.Move(Target, failed);
        try { Directory.Move(previous, Target); } catch { Directory.Move(failed, Target); throw; }
        Directory.Move(failed, previous);
        }
        SetAutomatic(false);
        Log("Rollback " + Installed());
    }

    public static void InstallHelper() {
        Safe(AppPath);
        if (!String.Equals(Application.ExecutablePath, AppPath, StringComparison.OrdinalIgnoreCase)) {
            if (File.Exists(AppPath) && Hash(File.ReadAllBytes(AppPath)) == Hash(File.ReadAllBytes(Application.ExecutablePath))) return;
            string previous = Path.Combine(Root, "helper-previous-" + Guid.NewGuid().ToString("N") + ".exe");
            Safe(previous);
            bool had = File.Exists(AppPath);
            if (had) File.Move(AppPath, previous);
            try { File.Copy(Application.ExecutablePath, AppPath); }
            catch { if (had && !File.Exists(AppPath)) File.Move(previous, AppPath); throw; }
        }
    }

    [STAThread]
    public static void Main(string[] args) {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (args.Contains("--background")) {
            bool created;
            using (Mutex m = new Mutex(true, "Local\\MessengerPlusUpdater", out created)) {
                if (!created) return;
                while (Automatic()) {
                    try {
                        string result = Update(delegate(string s) {}).GetAwaiter().GetResult();
                        Log(result);
                    } catch (Exception ex) { Log(ex.Message); }
                    for (int i = 0; i < 360 && Automatic(); i++) Thread.Sleep(60000);
                }
            }
            return;
        }
        Application.Run(new SetupForm());
    }
}
