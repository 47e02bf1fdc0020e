using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// The jobs share the registry, the display and the update server's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Lab
{
    internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    internal static readonly string Helper = Path.Combine(Bin, "ChatScopeUpdate.exe");
    internal static readonly string Repo = Up(Bin);
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private static string Up(string d) { return File.Exists(Path.Combine(d, "ChatScope.slnx")) ? d : Up(Path.GetDirectoryName(d.TrimEnd('/'))); }
    internal static string NewDir() { return Path.Combine(Path.GetTempPath(), "chatscope-test-" + Guid.NewGuid().ToString("N")); }
    internal static Dictionary<string, object> Read(string file) { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)); }

    /// <summary>The files of stubs/extension, with the manifest at the given version.</summary>
    internal static Dictionary<string, string> Extension(string version)
    {
        var files = Directory.GetFiles(Path.Combine(Repo, "stubs", "extension")).ToDictionary(Path.GetFileName, File.ReadAllText);
        files["manifest.json"] = files["manifest.json"].Replace("\"1.0.0\"", "\"" + version + "\"");
        return files;
    }
    internal static byte[] Zip(Dictionary<string, string> files)
    {
        using (var ms = new MemoryStream())
        {
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create))
                foreach (var f in files) using (var w = new StreamWriter(z.CreateEntry(f.Key).Open(), new UTF8Encoding(false))) w.Write(f.Value);
            return ms.ToArray();
        }
    }
    /// <summary>SetupCore.Install of these package files and the built helper, as the installer calls it.</summary>
    internal static string Install(string root, Dictionary<string, string> files, IRegistration registry = null)
    {
        return SetupCore.Install(root, Zip(files), File.ReadAllBytes(Helper), registry ?? new UserRegistration(), _ => { });
    }
    internal static void Write(string dir, Dictionary<string, string> files)
    {
        Directory.CreateDirectory(dir);
        foreach (var f in files) File.WriteAllText(Path.Combine(dir, f.Key), f.Value);
    }

    /// <summary>Every file under dir with its hash, leaving out the lock file and the helper's backups.</summary>
    internal static string Snapshot(string dir)
    {
        if (!Directory.Exists(dir)) return "";
        return string.Join("\n", Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Where(f => !f.EndsWith("native-update.lock") && !f.Contains("native-backups")).OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => f.Substring(dir.Length) + " " + SetupCore.Hash(File.ReadAllBytes(f))));
    }

    internal static string Run(string file, string args, out int exit)
    {
        using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            string output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(file + " " + args); }
            exit = p.ExitCode; return output;
        }
    }
    internal static string Quote(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }
}

/// <summary>A registration that fails every write of a value, so a job stops after its files are written.</summary>
internal sealed class FailingRegistration : IRegistration
{
    public string Read(string key) { return null; }
    public void Write(string key, string value) { if (value != null) throw new IOException("注册失败"); }
}
