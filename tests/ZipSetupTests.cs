/*
 * Checks ZipSetupCore.Configure on a folder laid out like the extracted ZIP. It writes the binding
 * file and a host manifest that points at the helper and allows only the extension's origin, then
 * registers four keys. A changed helper, a mismatched inventory version, a leftover journal or a
 * failing registration each throw their own message and leave both the folder and the keys as they
 * were.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class ZipSetupTests
{
    /// <summary>A folder laid out as the extracted ZIP: the extension, the helper and its managed-files.json.</summary>
    private static string Extracted()
    {
        string root = Lab.NewDir(); var files = Lab.Extension("1.0.0"); Lab.Write(root, files);
        Directory.CreateDirectory(Path.Combine(root, "updater-data"));
        File.Copy(Lab.Helper, Path.Combine(root, "updater-data", "ChatScopeUpdate.exe"));
        // The inventory records version 1.0.0 and the sorted file names, matching the extension
        // written above.
        File.WriteAllText(Path.Combine(root, "updater-data", "managed-files.json"), Lab.Json.Serialize(new { version = "1.0.0", files = files.Keys.OrderBy(x => x) }));
        return root;
    }

    [Fact]
    public void ConfigureWritesBindingHostManifestAndKeys()
    {
        string root = Extracted();
        string id = ZipSetupCore.Configure(root, new UserRegistration());
        string host = Path.Combine(root, "updater-data", "native-" + id + ".json");
        var manifest = Lab.Read(host);
        Assert.Equal(Lab.Read(Path.Combine(root, "native-binding-" + id + ".json"))["binding"], manifest["binding"]);
        Assert.Equal(Path.Combine(root, "updater-data", "ChatScopeUpdate.exe"), manifest["path"]);
        // Brackets and quotes are stripped from the serialized array, so this holds only when
        // exactly one origin is allowed.
        Assert.Equal("chrome-extension://" + id + "/", Lab.Json.Serialize(manifest["allowed_origins"]).Trim('[', ']', '"'));
        Assert.Equal(4, SetupCore.Keys(id).Length);
        foreach (string k in SetupCore.Keys(id)) Assert.Equal(host, new UserRegistration().Read(k));
    }

    [Fact]
    public void RefusalsAndFailuresLeaveTheFolderAsItWas()
    {
        // Each case alters a fresh folder in one way and gives the registration to use and the
        // message expected.
        var cases = new (Action<string> change, IRegistration registry, string error)[]
        {
            (r => File.AppendAllText(Path.Combine(r, "updater-data", "ChatScopeUpdate.exe"), " "), new UserRegistration(), "后台助手缺失或校验失败，请重新下载官网完整 ZIP。"),
            (r => File.WriteAllText(Path.Combine(r, "updater-data", "managed-files.json"), "{\"version\":\"0.9.0\",\"files\":[]}"), new UserRegistration(), "插件版本与安装清单不一致，请勿混用不同版本的文件。"),
            (r => File.WriteAllText(Path.Combine(r, "updater-data", "native-transaction.json"), "{}"), new UserRegistration(), "上次安装尚未完成，请先恢复原安装，再配置更新连接。"),
            (r => { }, new FailingRegistration(), "注册失败"),
        };
        foreach (var c in cases)
        {
            string root = Extracted(); c.change(root); string before = Lab.Snapshot(root);
            Assert.Equal(c.error, Assert.ThrowsAny<Exception>(() => ZipSetupCore.Configure(root, c.registry)).Message);
            Assert.Equal(before, Lab.Snapshot(root));
            // No key for the folder's id may remain after a refusal or a failed registration.
            Assert.All(SetupCore.Keys(SetupCore.Id(root)), k => Assert.Null(new UserRegistration().Read(k)));
        }
    }
}
