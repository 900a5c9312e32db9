/*
 * Drives the 立即存档 toolbar button and checks both sides of an archive. The client keeps the zip and
 * its .sha256 in the chosen folder, and the stub server writes a .confirmed file only when the
 * hash posted to it matches its own copy. The archives folder in the shared data folder outlives
 * each test, so confirmations are counted rather than cleared.
 */
using System.IO;
using System.Linq;
using Xunit;

public class ArchiveTests : WindowTests {
    // Opens the client with its archive folder set as 更改存档目录 leaves it in the profile.
    private static TeaWindow OpenWithArchiveFolder(string folder) {
        string home = NewFolder();
        Directory.CreateDirectory(Path.Combine(home, "RalteNex"));
        File.WriteAllText(Path.Combine(home, "RalteNex", "archive-folder.txt"), folder);
        return Open(home);
    }

    private static int Confirmed() {
        string archives = Path.Combine(Data, "archives");
        return Directory.Exists(archives) ? Directory.GetFiles(archives, "*.confirmed").Length : 0;
    }

    [Fact]
    public void AdminSessionShowsTheServersStorage() {
        var window = Open(NewFolder());
        Until(() => Status(window).StartsWith("服务器数据全部保留 · 磁盘使用 ") || Status(window).StartsWith("服务器使用率达到80%"), "the storage check");
    }

    [Fact]
    public void ArchiveNowKeepsAVerifiedCopyAndConfirmsIt() {
        string folder = NewFolder();
        var window = OpenWithArchiveFolder(folder);
        Until(() => Status(window).Contains("磁盘使用") || Status(window).Contains("80%"), "the admin session");
        Click(window, "立即存档");
        Until(() => Status(window).StartsWith("本地存档成功，云端数据保留"), "the archive");
        string zip = Directory.GetFiles(folder, "tea-archive-*.zip").Single();
        // The file name carries the server's archive id, so tea-archive-X.zip gives X, and the
        // server's X.confirmed must hold the same hash.
        string id = Path.GetFileNameWithoutExtension(zip).Substring("tea-archive-".Length);
        Assert.Equal(File.ReadAllText(zip + ".sha256"), File.ReadAllText(Path.Combine(Data, "archives", id + ".confirmed")));
        Until(() => Page(window).Contains("\"type\":\"archive-status\""), "the page told");
    }

    [Fact]
    public void ArchiveIsRefusedWithoutAdminAndKeepsTheServerRecordsWhenItCannotSave() {
        // The server reads Role when it serves its page, so the role must be set before the window
        // opens.
        Server.Role = "guest";
        var guest = Open(NewFolder());
        Until(() => Page(guest).Contains("capabilities"), "the guest page");
        Click(guest, "立即存档");
        Until(() => Status(guest) == "管理员登录后自动存档", "the admin hint");

        Server.Role = "admin";
        // The archive folder lies under an ordinary file, so it cannot be created and the save has
        // to fail.
        string blocker = Path.Combine(NewFolder(), "a-file");
        File.WriteAllText(blocker, "");
        int before = Confirmed();
        var admin = OpenWithArchiveFolder(Path.Combine(blocker, "archive"));
        Until(() => Status(admin).Contains("磁盘使用") || Status(admin).Contains("80%"), "the admin session");
        Click(admin, "立即存档");
        Until(() => Status(admin).StartsWith("存档未完成，未确认的云端记录保留 · "), "the failure");
        Assert.Equal(before, Confirmed());
    }
}
