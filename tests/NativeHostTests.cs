/*
 * Exercises the native messaging host through two Python stubs. UpdateServer serves one package at
 * a time from a temporary folder, and Send passes a JSON request through stubs/browser.py to the
 * host manifest of a fresh 1.0.0 install. The tests cover the probe and its binding check,
 * consecutive updates that replace files and keep a single backup, and refused or tampered
 * packages that leave the install untouched. They also cover rolling back an interrupted update
 * from its journal on the next request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>stubs/update-server.py serving a folder of the test's packages.</summary>
public sealed class UpdateServer : IDisposable
{
    /// <summary>
    /// One server and folder are shared by every test in the class through IClassFixture, which is
    /// why Serve clears the folder first.
    /// </summary>
    internal readonly string Folder = Lab.NewDir();
    private readonly Process server;
    public UpdateServer()
    {
        Directory.CreateDirectory(Folder);
        server = Process.Start(new ProcessStartInfo("python3", Lab.Quote(Path.Combine(Lab.Repo, "stubs", "update-server.py")) + " " + Lab.Quote(Folder)) { UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the server prints its first line, taken as readiness; a null line means its
        // output ended without it.
        if (server.StandardOutput.ReadLine() == null) throw new Exception("update-server.py did not start");
    }
    internal string Serve(Dictionary<string, string> files, string version)
    {
        // Only one package is ever present, so the host can only find the version being served.
        foreach (string old in Directory.GetFiles(Folder)) File.Delete(old);
        string path = Path.Combine(Folder, "ChatScope-Cloud-v" + version + ".zip");
        // With null files nothing is written and only the path is returned, so a caller can serve
        // nothing or put a named pipe there.
        if (files != null) File.WriteAllBytes(path, Lab.Zip(files));
        return path;
    }
    public void Dispose() { server.Kill(); }
}

public class NativeHostTests : IClassFixture<UpdateServer>
{
    private readonly UpdateServer server;
    private readonly string root, manifest, binding;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own root installed at
    /// 1.0.0, with the binding read from its host manifest.
    /// </summary>
    public NativeHostTests(UpdateServer server)
    {
        this.server = server; root = Lab.NewDir();
        string id = Lab.Install(root, Lab.Extension("1.0.0"));
        manifest = Path.Combine(root, "updater-data", "native-" + id + ".json");
        binding = (string)Lab.Read(manifest)["binding"];
    }
    /// <summary>One message through stubs/browser.py, as the browser sends it.</summary>
    private Dictionary<string, object> Send(string action, string version = "", string binding = null)
    {
        // The binding defaults to the installed one; passing another 32-character value exercises
        // the mismatch reply.
        string request = Lab.Json.Serialize(new { action, version, binding = binding ?? this.binding });
        // The reply is whatever browser.py prints, parsed as a JSON object.
        string reply = Lab.Run("python3", string.Join(" ", new[] { Path.Combine(Lab.Repo, "stubs", "browser.py"), manifest, request }.Select(Lab.Quote)), out int _);
        return Lab.Json.Deserialize<Dictionary<string, object>>(reply);
    }
    private object Installed(string file) { return Lab.Read(Path.Combine(root, file))["version"]; }

    [Fact]
    public void ProbeAnswersVersionAndRootAndChecksTheBinding()
    {
        var reply = Send("probe");
        Assert.Equal(new object[] { true, "1.0.0", root }, new[] { reply["ok"], reply["version"], reply["root"] });
        reply = Send("probe", binding: "0123456789abcdef0123456789abcdef");
        Assert.Equal(new object[] { false, "助手绑定的安装目录与当前插件不一致，请在当前安装目录重新启用助手。" }, new[] { reply["ok"], reply["error"] });
    }

    [Fact]
    public void UpdateReplacesTheFilesAndKeepsOneBackup()
    {
        foreach (string version in new[] { "1.0.1", "1.0.2" })
        {
            // Each version adds a file named after it, so the 1.0.2 update must remove
            // extra-1.0.1.js.
            var files = Lab.Extension(version); files["extra-" + version + ".js"] = "// " + version;
            server.Serve(files, version);
            Assert.Equal(true, Send("update", version)["updated"]);
            Assert.Equal(version, Installed("manifest.json"));
            Assert.Equal(version, Installed("updater-data/managed-files.json"));
            Assert.Equal(Lab.Json.Serialize(files.Keys.OrderBy(x => x)), Lab.Json.Serialize(Lab.Read(Path.Combine(root, "updater-data", "managed-files.json"))["files"]));
        }
        Assert.False(File.Exists(Path.Combine(root, "extra-1.0.1.js")));
        // After two updates only one backup folder remains.
        Assert.Single(Directory.GetDirectories(Path.Combine(root, "updater-data", "native-backups")));
        // Nothing is served now, so a version that is not newer must answer without a download.
        server.Serve(null, "1.0.3");
        var reply = Send("update", "1.0.2");
        Assert.Equal(new object[] { true, false, "1.0.2" }, new[] { reply["ok"], reply["updated"], reply["version"] });
    }

    [Fact]
    public void RefusedPackagesLeaveTheOldFiles()
    {
        string before = Lab.Snapshot(root);
        // A manifest asking for an added permission and one that adds a key field are each refused
        // with their own message.
        var permissions = Lab.Extension("1.0.1"); permissions["manifest.json"] = permissions["manifest.json"].Replace("[\"nativeMessaging\"]", "[\"nativeMessaging\", \"tabs\"]");
        var key = Lab.Extension("1.0.1"); key["manifest.json"] = key["manifest.json"].Replace("\"manifest_version\"", "\"key\": \"MIIB\", \"manifest_version\"");
        foreach (var (files, error) in new[] { (permissions, "新版权限发生变化，需要人工确认安装，原版本未修改。"), (key, "更新包改变扩展身份，已停止。") })
        {
            server.Serve(files, "1.0.1");
            Assert.Equal(error, Send("update", "1.0.1")["error"]);
        }
        // A named pipe gives latest.json's hash one package and, once that read is done, the download another.
        string pipe = server.Serve(null, "1.0.1"), first = Path.GetTempFileName(), second = Path.GetTempFileName();
        byte[] package = Lab.Zip(Lab.Extension("1.0.1"));
        // The second copy carries one extra zero byte, so its hash differs from the package the
        // first read sees.
        File.WriteAllBytes(first, package); File.WriteAllBytes(second, package.Concat(new byte[1]).ToArray());
        Lab.Run("mkfifo", Lab.Quote(pipe), out int _);
        // Each cat blocks until the FIFO is opened for reading; the one-second sleep keeps the two
        // writes apart as two separate reads.
        using (Process writer = Process.Start(new ProcessStartInfo("sh", "-c " + Lab.Quote("cat '" + first + "' > '" + pipe + "'; sleep 1; cat '" + second + "' > '" + pipe + "'")) { UseShellExecute = false }))
        {
            Assert.Equal("更新包校验失败，原版本未修改。", Send("update", "1.0.1")["error"]);
            Assert.True(writer.WaitForExit(10000));
        }
        // Neither refusal nor the hash mismatch may change anything in the installed folder.
        Assert.Equal(before, Lab.Snapshot(root));
    }

    [Fact]
    public void NextRequestRollsBackAnInterruptedUpdate()
    {
        string data = Path.Combine(root, "updater-data"), before = Lab.Snapshot(root);
        string name = "20260101000000-" + Guid.NewGuid().ToString("N"), backup = Path.Combine(data, "native-backups", name);
        // What Apply leaves when it stops after writing part of 1.0.1: a backup, the journal, and new files.
        Directory.CreateDirectory(backup);
        var previous = Lab.Extension("1.0.0").Keys.ToArray();
        foreach (string f in previous) File.Copy(Path.Combine(root, f), Path.Combine(backup, f));
        File.Copy(Path.Combine(data, "managed-files.json"), Path.Combine(backup, "managed-files.backup"));
        // The journal names the backup, the files before the update and the file added, with
        // SetupCore.Hash of each backed-up file and of the saved inventory.
        File.WriteAllText(Path.Combine(data, "native-transaction.json"), Lab.Json.Serialize(new
        {
            backup = "native-backups\\" + name, previous, added = new[] { "extra.js" },
            hashes = previous.ToDictionary(f => f, f => SetupCore.Hash(File.ReadAllBytes(Path.Combine(backup, f)))),
            inventoryHash = SetupCore.Hash(File.ReadAllBytes(Path.Combine(backup, "managed-files.backup")))
        }));
        File.WriteAllText(Path.Combine(root, "extra.js"), "// 1.0.1");
        // The extension files are overwritten with 1.0.1 content, completing the half-updated
        // state.
        Lab.Write(root, Lab.Extension("1.0.1"));
        // The probe must roll back first: it reports 1.0.0, and the matching snapshot shows
        // extra.js and the journal gone.
        Assert.Equal("1.0.0", Send("probe")["version"]);
        Assert.Equal(before, Lab.Snapshot(root));
    }
}
