/*
 * Checks SetupCore's installer end to end. The console program builds the updater-data layout,
 * copies the helper, lists the managed files and registers the host. An upgrade keeps the binding
 * while a downgrade is refused. Foreign folders, bad packages and a registration failure after the
 * files are written all leave Lab.Snapshot of the folder unchanged.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class InstallerTests
{
    private static readonly string Exe = Path.Combine(Lab.Bin, "UpdateInstaller.exe");
    private static string Install(string root, string version) { return Lab.Install(root, Lab.Extension(version)); }
    /// <summary>
    /// Reads the binding value from the root-level file named after SetupCore.Id of that root.
    /// </summary>
    private static object Binding(string root) { return Lab.Read(Path.Combine(root, "native-binding-" + SetupCore.Id(root) + ".json"))["binding"]; }

    [Fact]
    public void InstallerMakesTheLayoutAndRegistersTheHost()
    {
        string root = Lab.NewDir(), package = Path.GetTempFileName();
        File.WriteAllBytes(package, Lab.Zip(Lab.Extension("1.0.0")));
        // Each argument is quoted, so temporary paths with spaces reach Main as three arguments.
        string output = Lab.Run("mono", string.Join(" ", new[] { Exe, root, package, Lab.Helper }.Select(Lab.Quote)), out int exit);
        Assert.Equal(0, exit);
        string id = SetupCore.Id(root), host = Path.Combine(root, "updater-data", "native-" + id + ".json");
        // The id is the last printed line, the value Main prints from Install after any progress
        // lines.
        Assert.Equal(id, output.Trim().Split('\n').Last());
        Assert.Equal(File.ReadAllBytes(Lab.Helper), File.ReadAllBytes(Path.Combine(root, "updater-data", "ChatScopeUpdate.exe")));
        // managed-files.json must list exactly the package's files, sorted with an ordinal
        // case-insensitive comparison.
        Assert.Equal(Lab.Json.Serialize(Lab.Extension("1.0.0").Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)), Lab.Json.Serialize(Lab.Read(Path.Combine(root, "updater-data", "managed-files.json"))["files"]));
        Assert.Equal(Binding(root), Lab.Read(host)["binding"]);
        foreach (string k in SetupCore.Keys(id)) Assert.Equal(host, new UserRegistration().Read(k));
    }

    [Fact]
    public void UpgradeKeepsBindingAndDowngradeChangesNothing()
    {
        // The binding object taken after the first install must survive the 1.0.1 upgrade
        // unchanged.
        string root = Lab.NewDir(); Install(root, "1.0.0"); object binding = Binding(root);
        Install(root, "1.0.1");
        Assert.Equal(binding, Binding(root));
        Assert.Equal("1.0.1", Lab.Read(Path.Combine(root, "manifest.json"))["version"]);
        string before = Lab.Snapshot(root);
        // Going back from 1.0.1 to 1.0.0 throws, and the snapshot taken just before must still
        // match.
        Assert.Equal("已安装较新版本，拒绝降级。", Assert.ThrowsAny<Exception>(() => Install(root, "1.0.0")).Message);
        Assert.Equal(before, Lab.Snapshot(root));
    }

    [Fact]
    public void RefusedFoldersPackagesAndFailuresChangeNothing()
    {
        // A non-empty folder holding no installation is refused, and its single file stays as the
        // only entry.
        string foreign = Lab.NewDir(); Directory.CreateDirectory(foreign); File.WriteAllText(Path.Combine(foreign, "notes.txt"), "x");
        Assert.Equal("所选目录不是 ChatScope 安装目录。请选择原插件目录或一个空目录。", Assert.ThrowsAny<Exception>(() => Install(foreign, "1.0.0")).Message);
        Assert.Equal(new[] { "notes.txt" }, Directory.GetFileSystemEntries(foreign).Select(Path.GetFileName));

        string root = Lab.NewDir(); Install(root, "1.0.0"); string before = Lab.Snapshot(root);
        // Each package differs from a valid 1.0.1 in one way: either background.js loses its
        // guard, or a file sits in a subfolder.
        var noGuard = Lab.Extension("1.0.1"); noGuard["background.js"] = "// no guard\n";
        var nested = Lab.Extension("1.0.1"); nested["sub/popup.js"] = nested["popup.js"];
        foreach (var (files, error) in new[] { (noGuard, "客户发送保护缺失。"), (nested, "安装包含不允许的文件。") })
            Assert.Equal(error, Assert.ThrowsAny<Exception>(() => Lab.Install(root, files)).Message);
        Assert.Equal(before, Lab.Snapshot(root));

        // A failure after the files are written rolls them back.
        Assert.Equal("注册失败", Assert.ThrowsAny<Exception>(() => Lab.Install(root, Lab.Extension("1.0.1"), new FailingRegistration())).Message);
        Assert.Equal(before, Lab.Snapshot(root));
    }
}
