/*
 * Checks that the client opens the guest page and reports its connection to the stub server.
 */
using Xunit;

public class StartTests : WindowTests {
    [Fact]
    public void OpensTheServersPageAndSaysConnected() {
        Server.Role = "guest";
        var window = Open(NewFolder());
        Until(() => Page(window).Contains("当前登录角色：guest"), "the stub's page in the browser");
        Assert.Equal("已连接服务器 · 127.0.0.1", Status(window));
    }
}
