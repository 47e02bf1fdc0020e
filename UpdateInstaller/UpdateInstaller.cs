/*
 * Installs an extension package from a zip into a chosen folder and registers a native messaging
 * host for it under the current user, with a journal so a failed or interrupted install can be
 * rolled back. Install checks the folder and package, takes an exclusive lock file, replays any
 * leftover journal through Recover, and saves the prior content of every file and registry value
 * it will touch before changing anything. Files go through Atomic's temp-file swap and are checked
 * by hash, and registry values are read back; any exception restores the saved state. Child and
 * NoLinks keep paths inside the root and away from reparse points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Each key string starts with a three-character view prefix such as "32|" or "64|". Base picks the
/// 32-bit view only for "32|" and the 64-bit view for anything else, and Read and Write strip the
/// prefix with Substring(3).
/// </summary>
internal sealed class UserRegistration : IRegistration
{
    private static RegistryKey Base(string key) { return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, key.StartsWith("32|") ? RegistryView.Registry32 : RegistryView.Registry64); }
    /// <summary>
    /// Returns the key's default (unnamed) value, or null when the subkey is missing or the value
    /// isn't a string.
    /// </summary>
    public string Read(string key)
    {
        using (RegistryKey b = Base(key))
        using (RegistryKey r = b.OpenSubKey(key.Substring(3)))
            return r == null ? null : r.GetValue("") as string;
    }
    public void Write(string key, string value)
    {
        using (RegistryKey b = Base(key))
        {
            // A null value deletes the whole subkey and doesn't throw if it is already gone, which
            // is how Recover removes a registration that didn't exist before.
            if (value == null)
                b.DeleteSubKey(key.Substring(3), false);
            else
                using (RegistryKey r=b.CreateSubKey(key.Substring(3)))
                    r.SetValue("", value, RegistryValueKind.String);
        }
    }
}

internal static class SetupCore
{
    /// <summary>
    /// Journals carry base64 copies of backed-up files, so the length limit is raised to 64 MiB.
    /// </summary>
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer{MaxJsonLength=64*1024*1024};
    /// <summary>
    /// Writes no BOM, and throws on malformed UTF-8 instead of substituting characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
    /// <summary>
    /// Produces 64 lower-case hex digits with the dashes removed.
    /// </summary>
    internal static string Hash(byte[] bytes) { using(SHA256 h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
    internal static string Id(string root)
    {
        // Trimming the trailing separator and upper-casing the drive letter make "c:\x\" and
        // "C:\x" give the same id.
        string p=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        if(p.Length>1&&p[1]==':')p=char.ToUpperInvariant(p[0])+p.Substring(1);
        // Takes the first 32 hex digits of the hash of the UTF-16 path and maps each digit 0-f to
        // the letters a-p. For example, "3f" becomes "dp". The result serves as the extension id
        // in allowed_origins and in host and file names.
        return new string(Hash(Encoding.Unicode.GetBytes(p)).Substring(0,32).Select(c=>(char)('a'+Convert.ToInt32(c.ToString(),16))).ToArray());
    }
    /// <summary>
    /// Walks from the full path up through each parent to the root and throws on any existing
    /// component that is a junction or symbolic link. Components that don't exist yet are skipped.
    /// </summary>
    internal static void NoLinks(string path)
    {
        for(string current=Path.GetFullPath(path);!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))
            if((Directory.Exists(current)||File.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
                throw new Exception("不能使用目录联接或符号链接。");
    }
    /// <summary>
    /// Resolves a backslash-separated relative path under root and rejects results that escape it,
    /// such as "..\x". Root is compared as given, so callers pass the normalized form from Target.
    /// </summary>
    internal static string Child(string root,string relative)
    {
        string p=Path.GetFullPath(Path.Combine(root,relative.Replace('\\',Path.DirectorySeparatorChar)));
        // The appended separator stops "C:\abc" from matching "C:\abcdef", and it also rejects the
        // root itself.
        if(!p.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("拒绝越界路径。");
        NoLinks(p);return p;
    }
    /// <summary>
    /// Drops a leading BOM; input that isn't a JSON object fails.
    /// </summary>
    internal static Dictionary<string,object> Object(byte[] data){return Json.Deserialize<Dictionary<string,object>>(Utf8.GetString(data).TrimStart('\uFEFF'));}
    private static byte[] Encode(object o){return Utf8.GetBytes(Json.Serialize(o));}
    /// <summary>
    /// Writes a sibling ".setup-new" file, flushes it to disk, then swaps it in with File.Replace
    /// or File.Move, so the target holds either the old content or the complete new content. A
    /// stale temp file is overwritten by FileMode.Create.
    /// </summary>
    internal static void Atomic(string file,byte[] bytes)
    {
        NoLinks(file);NoLinks(file+".setup-new");Directory.CreateDirectory(Path.GetDirectoryName(file));
        using(FileStream f=new FileStream(file+".setup-new",FileMode.Create,FileAccess.Write,FileShare.None)){f.Write(bytes,0,bytes.Length);f.Flush(true);}        if(File.Exists(file))File.Replace(file+".setup-new",file,null);else File.Move(file+".setup-new",file);
    }
    internal static Dictionary<string,byte[]> Package(byte[] zip)
    {
        // Names are matched ignoring case, so "A.js" and "a.js" count as duplicates.
        Dictionary<string,byte[]> files=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);long total=0;
        using(MemoryStream ms=new MemoryStream(zip))using(ZipArchive a=new ZipArchive(ms,ZipArchiveMode.Read))
        {
            // The package must have between 3 and 100 entries.
            if(a.Entries.Count<3||a.Entries.Count>100)throw new Exception("安装包文件数量异常。");
            foreach(ZipArchiveEntry e in a.Entries)
            {
                string n=e.FullName;
                // Each entry must be a bare file name with a listed text extension, not a device
                // name, not end in a dot or space, not start with native-binding- (the installer
                // writes those itself), and not repeat a name. It may be at most 8 MiB, with a
                // declared total of at most 32 MiB. Because || short-circuits, total only grows
                // once the earlier tests pass.
                if(n!=Path.GetFileName(n)||n.EndsWith(".")||n.EndsWith(" ")||n.IndexOfAny(Path.GetInvalidFileNameChars())>=0||!Regex.IsMatch(n,@"\.(js|json|html|css|txt|md)$",RegexOptions.IgnoreCase)||Regex.IsMatch(n,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)",RegexOptions.IgnoreCase)||n.StartsWith("native-binding-",StringComparison.OrdinalIgnoreCase)||files.ContainsKey(n)||e.Length>8*1024*1024||(total+=e.Length)>32*1024*1024)throw new Exception("安装包含不允许的文件。");
                // The limits above trust e.Length, so the bytes actually read must match it.
                using(Stream s=e.Open()) using(MemoryStream b=new MemoryStream()){s.CopyTo(b);if(b.Length!=e.Length)throw new Exception("文件长度异常。");files[n]=b.ToArray();}
            }
        }
        if(!files.ContainsKey("manifest.json")||!files.ContainsKey("background.js")||!files.ContainsKey("native-update.js"))throw new Exception("安装包不完整。");
        var m=Object(files["manifest.json"]);
        // Requires the exact expected name, manifest_version 3, and no "key" field.
        if(Convert.ToString(m["name"])!="ChatScope-九域翻译"||Convert.ToInt32(m["manifest_version"])!=3||m.ContainsKey("key"))throw new Exception("插件身份异常。");
        string bg=Utf8.GetString(files["background.js"]);
        // background.js must contain this exact guard statement.
        if(!bg.Contains("return {skipped:true,reason:'DRAFT_TEST_NO_CUSTOMER_SEND'}"))throw new Exception("客户发送保护缺失。");
        return files;
    }
    /// <summary>
    /// Produces one key per browser path and registry view: four on a 64-bit OS, two otherwise.
    /// Each key carries the view prefix that UserRegistration expects.
    /// </summary>
    internal static string[] Keys(string id){return (Environment.Is64BitOperatingSystem?new[]{"32","64"}:new[]{"32"}).SelectMany(v=>new[]{"Google\\Chrome","Microsoft\\Edge"}.Select(b=>v+"|Software\\"+b+"\\NativeMessagingHosts\\com.chatscope.updater_"+id)).ToArray();}
    internal static string Target(string target)
    {
        // The result is the normalized form that Id and Child rely on.
        string p=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        // Needs a drive-letter or "/" path of at least 8 characters, e.g. "C:\abcde", which rules out
        // drive roots.
        if(!Regex.IsMatch(p,@"^([A-Za-z]:\\|/)")||p.Length<8)throw new Exception("请选择专用的插件文件夹，不要选择磁盘根目录。");
        NoLinks(p);return p;
    }
    internal static string Install(string target,byte[] zip,byte[] helper,IRegistration registry,Action<string> progress)
    {
        // Returns the derived id.
        string root=Target(target);string id=Id(root);Dictionary<string,byte[]> files=Package(zip);var manifest=Object(files["manifest.json"]);string version=Convert.ToString(manifest["version"]);
        // Treats the folder as empty when it is missing, has no entries, or holds only
        // updater-data with nothing but the lock file inside.
        string data=Child(root,"updater-data");string journal=Child(root,"updater-data\\setup-transaction.json");bool empty=!Directory.Exists(root)||!Directory.EnumerateFileSystemEntries(root).Any()||(Directory.Exists(data)&&Directory.EnumerateFileSystemEntries(root).All(p=>string.Equals(p,data,StringComparison.OrdinalIgnoreCase))&&Directory.EnumerateFileSystemEntries(data).All(p=>string.Equals(p,Child(root,"updater-data\\native-update.lock"),StringComparison.OrdinalIgnoreCase)));
        // A non-empty folder is accepted only if it already has manifest.json or a pending
        // journal.
        if(Directory.Exists(root)&&Directory.EnumerateFileSystemEntries(root).Any()&&!empty&&!File.Exists(Child(root,"manifest.json"))&&!File.Exists(journal))throw new Exception("所选目录不是 ChatScope 安装目录。请选择原插件目录或一个空目录。");
        Directory.CreateDirectory(data);
        // FileShare.None makes a second concurrent run fail here, before it can replay or write
        // the same journal.
        using(FileStream setupLock=new FileStream(Child(root,"updater-data\\native-update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
        {
        // Rolling back first means the downgrade check below sees restored content. An equal
        // version reinstalls.
        Recover(root,registry);
        string manifestFile=Child(root,"manifest.json");
        if(File.Exists(manifestFile))
        {
            var old=Object(File.ReadAllBytes(manifestFile));string oldName=Convert.ToString(old["name"]);
            if(!oldName.StartsWith("ChatScope",StringComparison.Ordinal)||old.ContainsKey("key"))throw new Exception("现有目录插件身份不兼容，未覆盖。");
            if(new Version(Convert.ToString(old["version"]))>new Version(version))throw new Exception("已安装较新版本，拒绝降级。");
        }
        // A fresh 32-hex token is used unless the existing binding file holds a valid one, so
        // reinstalls keep the same token.
        string bindingFile="native-binding-"+id+".json",configFile="updater-data\\native-"+id+".json",token=Guid.NewGuid().ToString("N");
        if(File.Exists(Child(root,bindingFile)))
        {
            Dictionary<string,object> c=Object(File.ReadAllBytes(Child(root,bindingFile)));
            string existingBinding=c.ContainsKey("binding")?Convert.ToString(c["binding"]):"";
            if(Regex.IsMatch(existingBinding,@"^[a-f0-9]{32}$"))token=existingBinding;
        }
        files["updater-data\\ChatScopeUpdate.exe"]=helper;
        // Names containing a backslash are filtered out, and the binding and config files are
        // added later, so this lists only the package files.
        files["updater-data\\managed-files.json"]=Encode(new{version=version,files=files.Keys.Where(n=>!n.Contains("\\")).OrderBy(n=>n).ToArray()});
        files[bindingFile]=Encode(new{binding=token});string host="com.chatscope.updater_"+id;
        files[configFile]=Encode(new{name=host,description="ChatScope fixed-directory updater",path=Child(root,"updater-data\\ChatScopeUpdate.exe"),type="stdio",binding=token,allowed_origins=new[]{"chrome-extension://"+id+"/"}});
        // Records each target file as base64, or null if absent, and each registry value, so
        // Recover can restore or delete every one.
        var backups=files.Keys.ToDictionary(k=>k,k=>File.Exists(Child(root,k))?Convert.ToBase64String(File.ReadAllBytes(Child(root,k))):null);var oldRegs=Keys(id).ToDictionary(k=>k,k=>registry.Read(k));
        // The journal must exist before the first write so that a crash midway can still be
        // undone.
        Atomic(journal,Encode(new{root=root,files=backups,registration=oldRegs}));
        try
        {
        // OrderBy is stable and puts manifest.json last, so it appears only after the other files
        // are in place.
        foreach(KeyValuePair<string,byte[]> item in files.OrderBy(x=>x.Key=="manifest.json"?1:0)){progress("正在安装程序文件…");Atomic(Child(root,item.Key),item.Value);if(Hash(File.ReadAllBytes(Child(root,item.Key)))!=Hash(item.Value))throw new Exception("写入校验失败。");}
        progress("正在自动配置更新连接…");foreach(string k in Keys(id)){registry.Write(k,Child(root,configFile));if(registry.Read(k)!=Child(root,configFile))throw new Exception("更新连接注册校验失败。");}
        // Deleting the journal commits the install.
        File.Delete(journal);return id;
        }
        catch{Recover(root,registry);throw;}
        }
    }
    /// <summary>
    /// Restores every journaled file (null means delete), rewrites every registry value (null
    /// deletes the key), then removes the journal. It throws if the recorded root differs or a key
    /// falls outside this root's set. File names are not checked against a list, but Child still
    /// confines them to root.
    /// </summary>
    internal static void Recover(string root,IRegistration registry)
    {
        string journal=Child(root,"updater-data\\setup-transaction.json");if(!File.Exists(journal))return;
        Dictionary<string,object> j=Object(File.ReadAllBytes(journal));if(Convert.ToString(j["root"])!=root)throw new Exception("安装恢复目录不匹配。");
        var files=(Dictionary<string,object>)j["files"];var regs=(Dictionary<string,object>)j["registration"];string id=Id(root);
        foreach(string k in regs.Keys)if(!Keys(id).Contains(k))throw new Exception("安装恢复注册项不匹配。");
        foreach(KeyValuePair<string,object> item in files){string p=Child(root,item.Key);if(item.Value==null){if(File.Exists(p))File.Delete(p);}else Atomic(p,Convert.FromBase64String(Convert.ToString(item.Value)));}
        foreach(KeyValuePair<string,object> item in regs)registry.Write(item.Key,item.Value==null?null:Convert.ToString(item.Value));
        File.Delete(journal);
    }
}
