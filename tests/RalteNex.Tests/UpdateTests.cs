/*
 * Tests client updates against packages that the stub server serves from its data folder. It
 * covers the version check, the apply path that stages the files and a helper script before the
 * window closes, and ClientUpdater.Prepare refusing packages that are not exactly Files. Package
 * writes each file's own name as its content, and the staging check reads that name back.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

public class UpdateTests : WindowTests {
    private static readonly string[] Files = { "RalteNex.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "README.txt" };

    private static void Serve(string version, byte[] package) {
        File.WriteAllBytes(Path.Combine(Data, "tea-client.zip"), package);
        File.WriteAllText(Path.Combine(Data, "tea-client.version"), version);
    }

    /// <summary>
    /// Uses the same lowercase hex that the server reports, so the strings compare directly.
    /// </summary>
    private static string Sha256(byte[] bytes) {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    [Fact]
    public void CheckFindsOnlyANewerVersion() {
        Server.Role = "guest";
        Serve("1.4.5", Package(Files));
        var window = Open(NewFolder());
        // A click while the check at start is still running is ignored, as in the client: click until one is taken.
        Until(() => {
            if (Status(window) != "客户端已是最新版本 1.4.5") Item(window, "检查更新").PerformClick();
            return Status(window) == "客户端已是最新版本 1.4.5";
        }, "up to date");
        // 1.4.5 was reported as current, so only the newer 1.5.0 should offer an update.
        Serve("1.5.0", Package(Files));
        Click(window, "检查更新");
        Until(() => Item(window, "立即更新")?.Text == "立即更新 1.5.0", "the update button");
        Assert.Equal("发现新版客户端，点击顶部立即更新", Status(window));
    }

    [Fact]
    public void ApplyStagesThePackageStartsTheHelperAndCloses() {
        Serve("1.5.0", Package(Files));
        string home = NewFolder();
        var window = Open(home);
        Until(() => Item(window, "立即更新")?.Text == "立即更新 1.5.0", "the automatic check");
        Click(window, "立即更新");
        Until(() => {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "更新客户端");
            // Setting DialogResult closes the modal dialog as if OK had been pressed.
            if (dialog != null) dialog.DialogResult = DialogResult.OK;
            return dialog != null;
        }, "the confirmation dialog");
        Until(() => window.IsDisposed || !window.Visible, "the window closing");
        string stage = Directory.GetDirectories(Path.Combine(home, "RalteNex", "updates")).Single();
        foreach (string name in Files) Assert.Equal(name, File.ReadAllText(Path.Combine(stage, name)));
        string script = File.ReadAllText(Path.Combine(stage, "apply-update.ps1"));
        // The trailing space stops a longer process id that begins with the same digits from
        // matching.
        Assert.Contains("Wait-Process -Id " + System.Diagnostics.Process.GetCurrentProcess().Id + " ", script);
        Assert.DoesNotContain("__ROOT__", script);
        Assert.DoesNotContain("__STAGE__", script);
    }

    [Fact]
    public void PrepareRefusesAPackageThatIsNotExactlyTheClient() {
        byte[] good = Package(Files);
        string target = NewFolder();
        // The hash is taken from a package without the first file, so it cannot match good.
        var mismatch = Assert.Throws<InvalidDataException>(() => ClientUpdater.Prepare(good, Sha256(Package(Files.Skip(1).ToArray())), target, NewFolder(), 1));
        Assert.Equal("Update checksum mismatch", mismatch.Message);
        byte[] extra = Package(Files.Concat(new[] { "evil.dll" }).ToArray());
        Assert.Equal("Unexpected update file", Assert.Throws<InvalidDataException>(() => ClientUpdater.Prepare(extra, Sha256(extra), target, NewFolder(), 1)).Message);
        byte[] partial = Package(Files.Take(4).ToArray());
        Assert.Equal("Incomplete update", Assert.Throws<InvalidDataException>(() => ClientUpdater.Prepare(partial, Sha256(partial), target, NewFolder(), 1)).Message);
        // No refused package may leave a file in the target folder.
        Assert.Empty(Directory.GetFiles(target));
    }
}
