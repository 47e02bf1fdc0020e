/*
 * Configures the native messaging connection for an extension already unpacked from a zip, without
 * copying package files. Configure checks the folder's manifest, the helper's hash, the
 * managed-files list and that no other journal is pending. Then, under the same lock file installs
 * use, it writes the binding and host config files and the registry keys. As in the installer, it
 * first saves the prior state in its own journal, which Recover replays after a failure or on the
 * next run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

internal static class ZipSetupCore
{
    /// <summary>
    /// The helper must hash to this lower-case SHA-256 hex string.
    /// </summary>
    internal const string HelperHash="3d5f2ce8b1b77aaaa2b7b8a6810e4bc2d5b30edafcc52e49eb7d5b0def15b250";
    private static byte[] Encode(object o){return new UTF8Encoding(false).GetBytes(SetupCore.Json.Serialize(o));}
    internal static string Configure(string folder,IRegistration registry)
    {
        string root=SetupCore.Target(folder);string id=SetupCore.Id(root);string manifestPath=SetupCore.Child(root,"manifest.json");
        if(!File.Exists(manifestPath))throw new Exception("请先完整解压 ZIP，并从直接包含 manifest.json 的插件文件夹中打开本程序。");
        var manifest=SetupCore.Object(File.ReadAllBytes(manifestPath));
        // The permissions value is re-serialized to JSON and searched for the quoted
        // "nativeMessaging" string.
        if(!Convert.ToString(manifest["name"]).StartsWith("ChatScope",StringComparison.Ordinal)||manifest.ContainsKey("key")||Convert.ToInt32(manifest["manifest_version"])!=3||!SetupCore.Json.Serialize(manifest["permissions"]).Contains("\"nativeMessaging\""))throw new Exception("当前文件夹不是兼容的 ChatScope 插件。");
        string helperPath=SetupCore.Child(root,"updater-data\\ChatScopeUpdate.exe");
        if(!File.Exists(helperPath)||SetupCore.Hash(File.ReadAllBytes(helperPath))!=HelperHash)throw new Exception("后台助手缺失或校验失败，请重新下载官网完整 ZIP。");
        // This path does not replay those journals, so it stops while either one is present.
        if(File.Exists(SetupCore.Child(root,"updater-data\\setup-transaction.json"))||File.Exists(SetupCore.Child(root,"updater-data\\native-transaction.json")))throw new Exception("上次安装尚未完成，请先恢复原安装，再配置更新连接。");
        string managed=SetupCore.Child(root,"updater-data\\managed-files.json");
        if(!File.Exists(managed))throw new Exception("安装清单缺失，请完整解压 ZIP。");
        var installed=SetupCore.Object(File.ReadAllBytes(managed));
        // The manifest version must match managed-files.json, so files from different versions are
        // refused.
        if(Convert.ToString(installed["version"])!=Convert.ToString(manifest["version"]))throw new Exception("插件版本与安装清单不一致，请勿混用不同版本的文件。");
        using(FileStream setupLock=new FileStream(SetupCore.Child(root,"updater-data\\native-update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
        {
        Recover(root,registry);
        // As in Install, a valid existing token is kept.
        string bindingFile="native-binding-"+id+".json",configFile="updater-data\\native-"+id+".json",token=Guid.NewGuid().ToString("N");
        if(File.Exists(SetupCore.Child(root,bindingFile)))
        {
            Dictionary<string,object> c=SetupCore.Object(File.ReadAllBytes(SetupCore.Child(root,bindingFile)));
            string old=c.ContainsKey("binding")?Convert.ToString(c["binding"]):"";
            if(System.Text.RegularExpressions.Regex.IsMatch(old,@"^[a-f0-9]{32}$"))token=old;
        }
        string host="com.chatscope.updater_"+id;string reg=SetupCore.Child(root,configFile);
        var files=new Dictionary<string,byte[]>{{bindingFile,Encode(new{binding=token})},{configFile,Encode(new{name=host,description="ChatScope fixed-directory updater",path=helperPath,type="stdio",binding=token,allowed_origins=new[]{"chrome-extension://"+id+"/"}})}};
        // Only the two config files and the registry values are saved, because only they are
        // written.
        var backups=files.Keys.ToDictionary(k=>k,k=>File.Exists(SetupCore.Child(root,k))?Convert.ToBase64String(File.ReadAllBytes(SetupCore.Child(root,k))):null);var oldRegs=SetupCore.Keys(id).ToDictionary(k=>k,k=>registry.Read(k));
        string journal=SetupCore.Child(root,"updater-data\\zip-setup-transaction.json");
        SetupCore.Atomic(journal,Encode(new{root=root,files=backups,registration=oldRegs}));
        try
        {
            foreach(KeyValuePair<string,byte[]> x in files)SetupCore.Atomic(SetupCore.Child(root,x.Key),x.Value);
            // oldRegs holds exactly the keys from SetupCore.Keys, and each write is read back.
            foreach(string k in oldRegs.Keys){registry.Write(k,reg);if(registry.Read(k)!=reg)throw new Exception("更新通信配置校验失败。");}
            File.Delete(journal);return id;
        }
        catch{Recover(root,registry);throw;}
        }
    }
    /// <summary>
    /// Unlike SetupCore.Recover, this requires the journal's file names to be exactly the two this
    /// setup writes.
    /// </summary>
    private static void Recover(string root,IRegistration registry)
    {
        string journal=SetupCore.Child(root,"updater-data\\zip-setup-transaction.json");if(!File.Exists(journal))return;
        var j=SetupCore.Object(File.ReadAllBytes(journal));if(Convert.ToString(j["root"])!=root)throw new Exception("配置恢复目录不一致。");
        string id=SetupCore.Id(root);
        var files=(Dictionary<string,object>)j["files"];var regs=(Dictionary<string,object>)j["registration"];
        string[] allowed={"native-binding-"+id+".json","updater-data\\native-"+id+".json"};if(files.Keys.Any(k=>!allowed.Contains(k))||regs.Keys.Any(k=>!SetupCore.Keys(id).Contains(k)))throw new Exception("配置恢复记录不合法。");
        foreach(var x in files){string p=SetupCore.Child(root,x.Key);if(x.Value==null){if(File.Exists(p))File.Delete(p);}else SetupCore.Atomic(p,Convert.FromBase64String(Convert.ToString(x.Value)));}
        foreach(var x in regs)registry.Write(x.Key,x.Value==null?null:Convert.ToString(x.Value));
        File.Delete(journal);
    }
}
