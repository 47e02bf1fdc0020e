/*
 * Drives the helper's enable form in a real X session through xdotool, as a person would. An id
 * pasted one letter short is refused with a message box and no binding file appears. The completed
 * id then produces a binding file in the install root and a host manifest beside the helper, both
 * holding the same binding, with per-user keys for two browsers pointing at that manifest.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class HelperFormTests
{
    /// <summary>
    /// Returns xdotool's trimmed output; for a search this is the window id that Click then
    /// targets.
    /// </summary>
    private static string Xdotool(string args) { return Lab.Run("xdotool", args, out int _).Trim(); }
    /// <summary>
    /// Coordinates are relative to the window, so they follow the form's layout.
    /// </summary>
    private static void Click(string window, int x, int y) { Xdotool("mousemove --window " + window + " " + x + " " + y + " click 1"); }

    /// <summary>Started with no argument under the test's X display, driven by xdotool as a person would.</summary>
    [Fact]
    public void EnableFormRegistersAPastedId()
    {
        string root = Lab.NewDir(), data = Path.Combine(root, "updater-data"), id = "abcdefghijklmnopabcdefghijklmnop";
        Lab.Write(root, Lab.Extension("1.0.0")); Directory.CreateDirectory(data);
        // The helper runs from updater-data inside root, the layout whose root must receive the
        // binding file.
        File.Copy(Lab.Helper, Path.Combine(data, "ChatScopeUpdate.exe"));
        using (Process helper = Process.Start(new ProcessStartInfo("mono", Lab.Quote(Path.Combine(data, "ChatScopeUpdate.exe"))) { UseShellExecute = false }))
        {
            try
            {
                string form = Xdotool("search --sync --name \"^ChatScope .\"");
                // 31 letters: the form refuses them with a message box, and writes nothing.
                Click(form, 100, 140); Xdotool("type " + id.Substring(0, 31)); Click(form, 100, 190);
                Click(Xdotool("search --sync --name \"^OK$\""), 10, 10);
                Assert.False(File.Exists(Path.Combine(root, "native-binding-" + id + ".json")));
                // End keeps the 31 letters already typed, and "p" completes the 32-letter id.
                Click(form, 100, 140); Xdotool("key End"); Xdotool("type p"); Click(form, 100, 190);
                // The dialog that confirms success appears before its OK is clicked, after which
                // the helper must exit within 30 seconds.
                Xdotool("search --sync --name \"^ChatScope$\"");
                Click(Xdotool("search --sync --name \"^OK$\""), 10, 10);
                Assert.True(helper.WaitForExit(30000));
            }
            finally { if (!helper.HasExited) helper.Kill(); }
        }
        string host = Path.Combine(data, "native-" + id + ".json");
        Assert.Equal(Lab.Read(Path.Combine(root, "native-binding-" + id + ".json"))["binding"], Lab.Read(host)["binding"]);
        foreach (string browser in new[] { "Google\\Chrome", "Microsoft\\Edge" })
            Assert.Equal(host, new UserRegistration().Read("64|Software\\" + browser + "\\NativeMessagingHosts\\com.chatscope.updater_" + id));
    }
}
