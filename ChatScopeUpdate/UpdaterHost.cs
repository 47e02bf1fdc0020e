/*
 * Runs as a per-user browser native messaging host that updates an unpacked extension in place.
 * With no arguments it instead shows a one-time window that registers the host. In host mode,
 * Serve checks the caller's origin against the registration file, reads one length-prefixed JSON
 * request from stdin and answers it through Handle. Handle takes an exclusive lock file and rolls
 * back any unfinished transaction with Recover. For an update it then fetches the release
 * descriptor and zip, verifies the hash, validates the contents in Unpack and writes them with
 * Apply. Apply saves a journal before it touches any file, so Recover can restore the backup after
 * a crash or a failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class UpdaterHost
{
    private const string Official = "https://updates.vendor.example";
    /// <summary>
    /// The download limit for the zip, and also the limit on the summed uncompressed entry sizes in
    /// Unpack: 32 MiB.
    /// </summary>
    private const int Limit = 32 * 1024 * 1024;
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1048576 };
    /// <summary>
    /// Writes no byte-order mark, and throws on invalid UTF-8 when decoding.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Data is this executable's own folder, without a trailing separator. Root is its parent: the
    /// extension folder whose files get replaced.
    /// </summary>
    private static readonly string Data = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
    private static readonly string Root = Directory.GetParent(Data).FullName;

    private static Dictionary<string, object> Obj(string text)
    {
        // Drops a leading BOM character before parsing.
        return Json.Deserialize<Dictionary<string, object>>(text.TrimStart('\ufeff'));
    }
    private static string Str(Dictionary<string, object> o, string k)
    {
        // A missing key yields an empty string instead of throwing, and a JSON null also converts
        // to an empty string.
        return o.ContainsKey(k) ? Convert.ToString(o[k]) : "";
    }
    private static string Hash(byte[] b)
    {
        using (SHA256 sha = SHA256.Create())
        {
            // Lowercase hex with no separators (64 characters for SHA-256). Handle compares it
            // with the lowercased expected value.
            return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }
    }
    private static void Save(string path, object data)
    {
        // Writes to a sibling .new file first and then swaps it into place, so path never holds a
        // partly written file.
        string tmp = path + ".new";
        File.WriteAllText(tmp, Json.Serialize(data), Utf8);
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }
    private static void NoLinks(string path)
    {
        string full = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(full))
        {
            if ((File.Exists(full) || Directory.Exists(full)) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                throw new Exception("安装目录不能是符号链接或目录联接。");
            full = Path.GetDirectoryName(full);
        }
    }
    private static string Child(string parent, string name)
    {
        // Backslashes are normalised before combining, and GetFullPath collapses "..". A name such
        // as "..\x" therefore resolves outside parent and is rejected, and so is a rooted name,
        // which Combine returns unchanged.
        string path = Path.GetFullPath(Path.Combine(parent, name.Replace('\\', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as "C:\a\bc" from passing as a child of
        // "C:\a\b".
        if (!path.StartsWith(Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new Exception("拒绝越界路径。");
        // Checks the resolved path and every ancestor for links, not only the prefix.
        NoLinks(path);
        return path;
    }
    private static string ProgramName(string name)
    {
        // Accepts only a bare file name: no directory part, no invalid characters, no trailing dot
        // or space, no reserved device name, and one of six text-like extensions. For example,
        // "popup.js" passes, while "sub/popup.js" (it differs from its GetFileName) and "nul.txt"
        // both throw.
        if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            name.EndsWith(".") || name.EndsWith(" ") ||
            Regex.IsMatch(name, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase) ||
            !Regex.IsMatch(name, @"\.(js|json|html|css|txt|md)$", RegexOptions.IgnoreCase)) throw new Exception("更新包包含不支持的文件名。");
        return name;
    }
    private static List<string> Managed()
    {
        // Reads the list of extension files this host owns, revalidating each entry and dropping
        // case-insensitive duplicates. Apply uses it to decide which files in Root it may
        // overwrite or delete.
        Dictionary<string, object> o = Obj(File.ReadAllText(Child(Data, "managed-files.json"), Utf8));
        IEnumerable raw = o["files"] as IEnumerable;
        if (raw == null) throw new Exception("安装文件清单损坏。");
        return raw.Cast<object>().Select(x => ProgramName(Convert.ToString(x))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
    private static Version Installed()
    {
        // The installed version comes from the extension manifest in Root. Version throws if the
        // field is missing or malformed.
        return new Version(Str(Obj(File.ReadAllText(Child(Root, "manifest.json"), Utf8)), "version"));
    }
    private static byte[] Fetch(string url, int max)
    {
        Uri u = new Uri(url);
        // Accepts only HTTPS to the fixed host on the default port, with no credentials or
        // fragment. Redirects are turned off below, so the response cannot come from another
        // address.
        if (u.Scheme != "https" || u.Host != "updates.vendor.example" || !u.IsDefaultPort || u.UserInfo != "" || u.Fragment != "") throw new Exception("拒绝非官方更新地址。");
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
        req.AllowAutoRedirect = false;
        req.Timeout = req.ReadWriteTimeout = 30000;
        req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
        {
            // This checks the declared length up front, but it can be -1 when unknown, so the loop
            // also enforces max on the bytes actually read.
            if (res.StatusCode != HttpStatusCode.OK || res.ContentLength > max) throw new Exception("下载响应无效。");
            using (Stream s = res.GetResponseStream()) using (MemoryStream ms = new MemoryStream())
            {
                byte[] b = new byte[8192]; int n;
                while ((n = s.Read(b, 0, b.Length)) > 0)
                {
                    if (ms.Length + n > max) throw new Exception("更新包超出大小限制。");
                    ms.Write(b, 0, n);
                }
                return ms.ToArray();
            }
        }
    }
    private static Dictionary<string, byte[]> Unpack(byte[] zip, string version)
    {
        // Keys compare case-insensitively, so "Popup.js" and "popup.js" count as duplicates,
        // matching Windows file names.
        Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        using (MemoryStream ms = new MemoryStream(zip)) using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Read))
        {
            // The entry count, the per-entry size (8 MiB) and the running total are all bounded
            // before any data is decompressed.
            if (z.Entries.Count > 100) throw new Exception("更新包文件数量异常。");
            foreach (ZipArchiveEntry e in z.Entries)
            {
                string name = ProgramName(e.FullName);
                // total adds up the declared lengths, so the check trips on the entry that pushes
                // the sum past Limit.
                if (files.ContainsKey(name) || e.Length > 8388608 || (total += e.Length) > Limit) throw new Exception("更新包文件重复或大小异常。");
                using (Stream s = e.Open()) using (MemoryStream m = new MemoryStream())
                {
                    byte[] b = new byte[8192]; int n;
                    while ((n = s.Read(b, 0, b.Length)) > 0)
                    {
                        // The declared Length comes from the archive header, so reading is capped
                        // at it and then compared exactly. This catches entries whose real data is
                        // longer or shorter than declared.
                        if (m.Length + n > e.Length || m.Length + n > 8388608) throw new Exception("更新包解压长度超出限制。");
                        m.Write(b, 0, n);
                    }
                    if (m.Length != e.Length) throw new Exception("更新包长度不匹配。");
                    files.Add(name, m.ToArray());
                }
            }
        }
        foreach (string req in new[] { "manifest.json", "background.js", "popup.html", "popup.js", "native-update.js" })
            if (!files.ContainsKey(req)) throw new Exception("更新包缺少必要文件：" + req);
        Dictionary<string, object> mf = Obj(Utf8.GetString(files["manifest.json"]));
        // The package manifest must carry exactly the requested version string and
        // manifest_version 3.
        if (Str(mf, "version") != version || Convert.ToInt32(mf["manifest_version"]) != 3) throw new Exception("更新包版本不匹配。");
        // The background script must contain a fixed marker text, or the package is refused.
        if (!Utf8.GetString(files["background.js"]).Contains("reason:'DRAFT_TEST_NO_CUSTOMER_SEND'")) throw new Exception("更新包缺少客户自动发送保护。");
        IEnumerable<string> requested = ((IEnumerable)mf["permissions"]).Cast<object>().Select(Convert.ToString);
        if (!requested.Contains("nativeMessaging")) throw new Exception("更新包不支持本地更新助手。");
        Dictionary<string, object> old = Obj(File.ReadAllText(Child(Root, "manifest.json"), Utf8));
        // The key field must equal the installed manifest's value, so the extension identity stays
        // the same.
        if (Str(old, "key") != Str(mf, "key")) throw new Exception("更新包改变扩展身份，已停止。");
        foreach (string field in new[] { "permissions", "host_permissions", "optional_permissions", "optional_host_permissions" })
        {
            // Both lists are sorted before comparing, so reordering passes but any addition or
            // removal in any of the four fields stops the update. An absent field counts as an
            // empty list.
            string[] oldList = old.ContainsKey(field) ? ((IEnumerable)old[field]).Cast<object>().Select(Convert.ToString).OrderBy(x => x).ToArray() : new string[0];
            string[] newList = mf.ContainsKey(field) ? ((IEnumerable)mf[field]).Cast<object>().Select(Convert.ToString).OrderBy(x => x).ToArray() : new string[0];
            if (!oldList.SequenceEqual(newList)) throw new Exception("新版权限发生变化，需要人工确认安装，原版本未修改。");
        }
        return files;
    }
    private static string JournalPath
    {
        // The journal of an Apply in progress. If it exists, the last update did not finish.
        get { return Child(Data, "native-transaction.json"); }
    }
    private static void Recover()
    {
        if (!File.Exists(JournalPath)) return;
        Dictionary<string, object> j = Obj(File.ReadAllText(JournalPath, Utf8));
        // The path must match what Apply writes: a 14-digit UTC timestamp, a dash and a 32-hex
        // GUID.
        if (!Regex.IsMatch(Str(j, "backup"), @"^native-backups\\[0-9]{14}-[a-f0-9]{32}$")) throw new Exception("更新事务备份路径无效，已停止。");
        string backup = Child(Data, Str(j, "backup"));
        List<string> previous = ((IEnumerable)j["previous"]).Cast<object>().Select(x => ProgramName(Convert.ToString(x))).ToList();
        List<string> added = ((IEnumerable)j["added"]).Cast<object>().Select(x => ProgramName(Convert.ToString(x))).ToList();
        // Round-trips the hashes object through JSON to get a string-keyed dictionary.
        Dictionary<string, object> hashes = Obj(Json.Serialize(j["hashes"]));
        if (Hash(File.ReadAllBytes(Child(backup, "managed-files.backup"))) != Str(j, "inventoryHash")) throw new Exception("恢复文件清单损坏，已停止。");
        // Every backed-up file is rehashed before anything changes, so a damaged backup stops
        // recovery with Root untouched.
        foreach (string name in previous) if (Hash(File.ReadAllBytes(Child(backup, name))) != Str(hashes, name)) throw new Exception("恢复备份损坏，请联系管理员；已停止更新。");
        foreach (string name in added) { string p = Child(Root, name); if (File.Exists(p)) File.Delete(p); }
        // manifest.json sorts last (key 1 after 0), so it is restored only after the other files.
        foreach (string name in previous.OrderBy(x => x == "manifest.json" ? 1 : 0)) File.Copy(Child(backup, name), Child(Root, name), true);
        File.Copy(Child(backup, "managed-files.backup"), Child(Data, "managed-files.json"), true);
        File.Delete(JournalPath);
    }
    private static void Apply(Dictionary<string, byte[]> files, string version)
    {
        List<string> old = Managed();
        foreach (string name in files.Keys)
        {
            string target = Child(Root, name);
            // A new file may overwrite an existing one only if that file is already on the managed
            // list, so unmanaged files in Root are left alone.
            if (File.Exists(target) && !old.Contains(name, StringComparer.OrdinalIgnoreCase)) throw new Exception("新版本文件与非插件文件冲突，已停止：" + name);
        }
        string backups = Child(Data, "native-backups"); Directory.CreateDirectory(backups);
        string backup = Child(backups, DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(backup);
        // Only managed files that exist are backed up and recorded as previous. Every other name
        // in the new set goes into added, so recovery deletes it.
        List<string> present = old.Where(f => File.Exists(Child(Root, f))).ToList();
        Dictionary<string, string> hashes = new Dictionary<string, string>();
        foreach (string name in present) { File.Copy(Child(Root, name), Child(backup, name)); hashes[name] = Hash(File.ReadAllBytes(Child(backup, name))); }
        File.Copy(Child(Data, "managed-files.json"), Child(backup, "managed-files.backup"));
        // The journal is saved after the backup is complete and before the first write, so any
        // later failure or crash can be rolled back.
        Save(JournalPath, new { backup = "native-backups\\" + Path.GetFileName(backup), previous = present, added = files.Keys.Where(f => !present.Contains(f, StringComparer.OrdinalIgnoreCase)).ToArray(), hashes, inventoryHash = Hash(File.ReadAllBytes(Child(backup, "managed-files.backup"))) });
        try
        {
            // manifest.json is written last, so a new manifest appears only after the other files
            // are in place.
            foreach (string name in files.Keys.OrderBy(x => x == "manifest.json" ? 1 : 0))
            {
                string t = Child(Root, name); File.WriteAllBytes(t, files[name]);
                // Reads each file back and compares hashes to catch a write that did not land
                // intact.
                if (Hash(File.ReadAllBytes(t)) != Hash(files[name])) throw new Exception("写入校验失败。");
            }
            // Managed files that are absent from the new package are deleted.
            foreach (string gone in old.Where(f => !files.ContainsKey(f))) { string p = Child(Root, gone); if (File.Exists(p)) File.Delete(p); }
            // The journal is deleted only after the new inventory is saved, which marks the commit
            // point.
            Save(Child(Data, "managed-files.json"), new { version, files = files.Keys.OrderBy(x => x).ToArray() }); File.Delete(JournalPath);
        }
        catch { Recover(); throw; }
        try { // 仅删除本次事务之外的旧备份，保留当前备份。
            // Failures while cleaning up are ignored, because the update has already been
            // committed.
            foreach (string p in Directory.GetDirectories(backups).Where(p => p != backup))
            {
                // Each old backup folder and its direct entries are checked for links before the
                // recursive delete.
                NoLinks(p); foreach (string item in Directory.GetFileSystemEntries(p)) NoLinks(item);
                Directory.Delete(Child(backups, Path.GetFileName(p)), true);
            }
        }
        catch {}
    }
    private static object Handle(Dictionary<string, object> request)
    {
        string action = Str(request, "action");
        if (action != "probe" && action != "update") throw new Exception("不支持的更新指令。");
        NoLinks(Root); NoLinks(Data);
        // FileShare.None makes the lock exclusive, so a second instance fails to open it and
        // reports an error instead of running at the same time.
        using (FileStream locked = new FileStream(Child(Data, "native-update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            // Recover runs first, under the lock, so an interrupted update is rolled back before
            // the version is read.
            Recover(); Version current = Installed();
            if (action == "probe") return new { ok = true, protocol = 1, version = current.ToString(), root = Root };
            string requested = Str(request, "version"); Version target = new Version(requested);
            // A request for the same or an older version succeeds with updated false and changes
            // nothing.
            if (target <= current) return new { ok = true, updated = false, version = current.ToString() };
            // The tick count makes each descriptor URL unique, so no cached copy is served. The
            // descriptor is capped at 64 KiB.
            Dictionary<string, object> latest = Obj(Utf8.GetString(Fetch(Official + "/downloads/latest.json?t=" + DateTime.UtcNow.Ticks, 65536)));
            // The server's latest version must equal the requested one. For example, a request for
            // "1.4.0" needs a descriptor saying "1.4.0".
            if (Str(latest, "version") != requested) throw new Exception("服务器版本已变化，请重新检查更新。");
            string expected = Str(latest, "sha256");
            if (!Regex.IsMatch(expected, @"^[a-fA-F0-9]{64}$")) throw new Exception("更新包缺少校验值。");
            string source = Str(latest, "url");
            // Only the path is checked here; Fetch enforces the scheme and host. Version 1.4.0
            // must map to a path ending in "v1.4.0.zip".
            if (new Uri(source).AbsolutePath != "/downloads/ChatScope-Cloud-v" + requested + ".zip") throw new Exception("更新包地址与版本不匹配。");
            byte[] zip = Fetch(source, Limit);
            if (Hash(zip) != expected.ToLowerInvariant()) throw new Exception("更新包校验失败，原版本未修改。");
            Apply(Unpack(zip, requested), requested);
            return new { ok = true, updated = true, version = requested };
        }
    }
    private static byte[] ReadExact(Stream input, int length)
    {
        byte[] data = new byte[length]; int read = 0;
        // Loops because Read may return fewer bytes than asked for. A zero return before length is
        // reached means the stream ended early.
        while (read < length) { int n = input.Read(data, read, length - read); if (n == 0) throw new EndOfStreamException(); read += n; }
        return data;
    }
    private static void Reply(Stream output, object value)
    {
        byte[] b = Utf8.GetBytes(Json.Serialize(value));
        // Native messaging framing: a 4-byte length in the machine's byte order, followed by the
        // UTF-8 JSON.
        output.Write(BitConverter.GetBytes((uint)b.Length), 0, 4); output.Write(b, 0, b.Length); output.Flush();
    }
    private static void Serve(string origin)
    {
        // The origin must be a chrome-extension URL with a 32-letter a–p ID. The prefix is 19
        // characters, so the ID starts at index 19.
        if (!Regex.IsMatch(origin, @"^chrome-extension://[a-p]{32}/$")) throw new Exception("Invalid extension origin");
        string id = origin.Substring(19, 32);
        string manifestPath = Child(Data, "native-" + id + ".json");
        Dictionary<string, object> manifest = Obj(File.ReadAllText(manifestPath, Utf8));
        // The registration file written by InstallUI must list this origin and point at this
        // executable in Data, or the host stops.
        if (!Json.Serialize(manifest["allowed_origins"]).Contains(origin) || !string.Equals(Str(manifest, "path"), Path.Combine(Data, "ChatScopeUpdate.exe"), StringComparison.OrdinalIgnoreCase))
            throw new Exception("Native host registration mismatch");
        using (Stream input = Console.OpenStandardInput()) using (Stream output = Console.OpenStandardOutput())
        {
            object reply;
            try
            {
                int length = BitConverter.ToInt32(ReadExact(input, 4), 0);
                // The request body is limited to 2 through 4096 bytes.
                if (length < 2 || length > 4096) throw new Exception("更新请求长度异常。");
                Dictionary<string, object> request = Obj(Utf8.GetString(ReadExact(input, length)));
                // The request's binding token must be non-empty and equal the one stored in the
                // host manifest at registration.
                if (Str(request, "binding") == "" || Str(request, "binding") != Str(manifest, "binding")) throw new Exception("助手绑定的安装目录与当前插件不一致，请在当前安装目录重新启用助手。");
                reply = Handle(request);
            }
            catch (Exception ex) { reply = new { ok = false, error = ex.Message }; }
            Reply(output, reply);
        }
    }
    private static void InstallUI()
    {
        Application.EnableVisualStyles(); NoLinks(Root);
        // Refuses to register unless the extension manifest is present in Root, meaning the
        // package has been extracted.
        if (!File.Exists(Child(Root, "manifest.json"))) throw new Exception("请将完整安装包解压到固定目录，不要直接在压缩包中运行。");
        Form form = new Form { Text = "ChatScope — 首次启用一键更新", Width = 620, Height = 290, StartPosition = FormStartPosition.CenterScreen };
        Label label = new Label { Left = 20, Top = 16, Width = 560, Height = 105, Text = "只需启用一次，以后直接在插件内点击“一键更新”。\r\n请粘贴插件“更新助手设置”页面显示的扩展 ID（32 位）。\r\n会为当前 Windows 用户注册 Chrome / Edge 本地更新助手，无需管理员权限。\r\n固定安装目录：" + Root };
        TextBox box = new TextBox { Left = 20, Top = 130, Width = 560 };
        Button run = new Button { Left = 20, Top = 175, Width = 220, Height = 36, Text = "启用一键更新（仅一次）" };
        run.Click += delegate
        {
            try
            {
                string id = box.Text.Trim(); if (!Regex.IsMatch(id, @"^[a-p]{32}$")) throw new Exception("请复制完整的 32 位扩展 ID。");
                string host = "com.chatscope.updater_" + id; string m = Child(Data, "native-" + id + ".json");
                // A fresh random binding is saved to a per-ID file in Root and also into the host
                // manifest that Serve compares requests against.
                string binding = Guid.NewGuid().ToString("N"); Save(Child(Root, "native-binding-" + id + ".json"), new { binding });
                Save(m, new { name = host, description = "ChatScope fixed-directory updater", path = Path.Combine(Data, "ChatScopeUpdate.exe"), type = "stdio", binding, allowed_origins = new[] { "chrome-extension://" + id + "/" } });
                // Registers under HKCU for both browsers, so no administrator rights are needed.
                // The default value holds the host manifest path.
                foreach (string browser in new[] { "Google\\Chrome", "Microsoft\\Edge" })
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\" + browser + "\\NativeMessagingHosts\\" + host)) key.SetValue("", m, RegistryValueKind.String);
                MessageBox.Show("已启用。返回插件点击“检测助手连接”。以后无需再打开本程序。\r\n请勿移动安装目录。", "ChatScope"); form.Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "未完成"); }
        };
        form.Controls.AddRange(new Control[] { label, box, run });
        Application.Run(form);
    }
    [STAThread]
    private static void Main(string[] args)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Temporary files for this process go under Data\temp.
        Environment.SetEnvironmentVariable("TEMP", Path.Combine(Data, "temp"));
        Environment.SetEnvironmentVariable("TMP", Path.Combine(Data, "temp"));
        // Any argument selects host mode, where the browser passes the caller origin first; no
        // arguments opens the setup window. Only setup mode shows an error box, but both modes set
        // exit code 1 on failure.
        try { if (args.Length > 0) Serve(args[0]); else InstallUI(); }
        catch (Exception ex) { if (args.Length == 0) MessageBox.Show(ex.Message, "ChatScope 更新助手"); Environment.ExitCode = 1; }
    }
}
