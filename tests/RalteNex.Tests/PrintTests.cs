using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class PrintTests : WindowTests {
    /// <summary>
    /// Receipt PDFs here are never cleared, so tests compare the count before and after printing.
    /// </summary>
    private static readonly string Pdfs = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");

    // Keeps the automatic print jobs from holding the printer while a test prints from the page.
    private const string PrintingOff = "{\"kind\":\"print-settings\",\"enabled\":false}";

    private static int Receipts() { return Directory.Exists(Pdfs) ? Directory.GetFiles(Pdfs, "*.pdf").Length : 0; }

    private static TeaWindow OpenCashier(string home) {
        Server.Role = "cashier";
        var window = Open(home);
        Until(() => Page(window).Contains("\"type\":\"capabilities\""), "the cashier page");
        return window;
    }

    private static string Jobs() { return File.ReadAllText(Path.Combine(Data, "print-jobs.json")); }

    private static Form[] Reminders() {
        return Ui(() => Application.OpenForms.Cast<Form>().Where(form => form.Text == "预订单提醒").ToArray());
    }

    private static string ReminderText(Form reminder) { return Ui(() => reminder.Controls.OfType<Label>().Single().Text); }

    [Fact]
    public void PageReceiptIsSpokenPrintedAndReported() {
        int before = Receipts();
        var spoken = new StringWriter();
        var console = Console.Out;
        Console.SetOut(spoken);
        try {
            var window = OpenCashier(NewFolder());
            AsPage(window, PrintingOff, "{\"kind\":\"print-receipt\",\"id\":7,\"lines\":[\"清风茶舍\",\"龙井 x1  38.00\"],\"speech\":\"七号订单\"}");
            Until(() => Page(window).Contains("{\"type\":\"print-result\",\"id\":7,\"ok\":true}"), "the print result");
        } finally { Console.SetOut(console); }
        Assert.Contains("七号订单", spoken.ToString());
        Until(() => Receipts() > before, "a receipt PDF from BTP-X66");
    }

    [Fact]
    public void CapabilitiesReportTheReceiptPrinter() {
        var window = OpenCashier(NewFolder());
        AsPage(window, "{\"kind\":\"capabilities\"}");
        // The page posts a capabilities request itself when it loads, and the test posts a second
        // one, so two replies are expected.
        Until(() => Page(window).Split('\n').Count(line => line.Contains("\"printReceipt\":true,\"client\":\"1.4.5\"")) == 2, "capabilities sent twice");
    }

    [Fact]
    public void QueuedJobsAreClaimedPrintedAndCompleted() {
        File.WriteAllText(Path.Combine(Data, "print-jobs.json"),
            "[{\"id\":1,\"lines\":[\"清风茶舍\",\"碧螺春 x2\"],\"speech\":\"一号订单\"},{\"id\":2,\"lines\":[],\"speech\":\"二号订单\"}]");
        OpenCashier(NewFolder());
        // Splitting on "done" gives one more piece than there are matches, so 3 pieces mean both
        // jobs are done.
        Until(() => Jobs().Split(new[] { "\"done\"" }, StringSplitOptions.None).Length == 3, "both jobs completed");
        // When it claims a job, the server adds status and then claim after the job's own keys.
        Assert.Contains("\"id\":1,\"lines\":[\"清风茶舍\",\"碧螺春 x2\"],\"speech\":\"一号订单\",\"status\":\"done\",\"claim\":", Jobs());
        Assert.Matches("\"id\":1,.*\"ok\":true,\"error\":\"\"", Jobs());
        Assert.Matches("\"id\":2,.*\"ok\":false,\"error\":\"小票内容不能为空\"", Jobs());
    }

    [Fact]
    public void DueReservationRemindsOncePerVersion() {
        string reservations = Path.Combine(Data, "reservations.json");
        // Thirty minutes ahead stays inside the hour the server treats as due, even though the
        // format drops the seconds.
        string starts = DateTime.Now.AddMinutes(30).ToString("yyyy-MM-dd HH:mm");
        File.WriteAllText(reservations, "[{\"id\":5,\"customer\":\"王先生\",\"phone\":\"13800000000\",\"starts\":\"" + starts + "\",\"version\":1}]");
        string home = NewFolder();
        // The same home is reused for all three openings, because the expected counts depend on
        // what earlier openings already reminded.
        var window = OpenCashier(home);
        Until(() => Reminders().Length == 1, "the reminder");
        Assert.Equal("是否向客户确定到店时间\n\n王先生 · 13800000000\n预订时间：" + starts, ReminderText(Reminders()[0]));
        // Closes every open form, reminders included, so the next count sees only the new window's
        // reminders.
        Dispose();

        File.WriteAllText(reservations, "[{\"id\":5,\"customer\":\"王先生\",\"phone\":\"13800000000\",\"starts\":\"" + starts + "\",\"version\":1}," +
            "{\"id\":6,\"customer\":\"李女士\",\"phone\":\"13900000000\",\"starts\":\"" + starts + "\",\"version\":1}]");
        OpenCashier(home);
        Until(() => Reminders().Length == 1, "the new reservation's reminder");
        Assert.Contains("李女士", ReminderText(Reminders()[0]));
        Dispose();

        // Replace matches both entries, so both move to version 2.
        File.WriteAllText(reservations, File.ReadAllText(reservations).Replace("\"version\":1}", "\"version\":2}"));
        OpenCashier(home);
        Until(() => Reminders().Length == 2, "both changed reservations remind again");
    }

    [Fact]
    public void ReceiptsAreRefusedWhenBadOrBusyAndJobsWaitWhileAutomaticPrintingIsOff() {
        var window = OpenCashier(NewFolder());
        AsPage(window, PrintingOff,
            "{\"kind\":\"print-receipt\",\"id\":1,\"lines\":\"清风茶舍\",\"speech\":\"\"}",
            "{\"kind\":\"print-receipt\",\"id\":2,\"lines\":[\"清风茶舍\",3],\"speech\":\"\"}",
            "{\"kind\":\"print-receipt\",\"id\":3,\"lines\":[\"清风茶舍\"],\"speech\":\"\"}",
            "{\"kind\":\"print-receipt\",\"id\":4,\"lines\":[\"清风茶舍\"],\"speech\":\"\"}");
        // All four receipts go in one UI call, so 4 arrives while 3 is still printing and is
        // refused as busy.
        Until(() => Page(window).Contains("{\"type\":\"print-result\",\"id\":3,\"ok\":true}"), "the first good receipt");
        string page = Page(window);
        Assert.Contains("{\"type\":\"print-result\",\"id\":1,\"ok\":false,\"error\":\"小票内容格式无效\"}", page);
        Assert.Contains("{\"type\":\"print-result\",\"id\":2,\"ok\":false,\"error\":\"小票行必须是文字\"}", page);
        Assert.Contains("{\"type\":\"print-result\",\"id\":4,\"ok\":false,\"error\":\"打印机正在处理上一张小票\"}", page);

        File.WriteAllText(Path.Combine(Data, "print-jobs.json"), "[{\"id\":9,\"lines\":[\"清风茶舍\"],\"speech\":\"九号订单\"}]");
        // The server marks a job only when it is claimed, so no status after this wait shows the
        // job was left alone while printing was off.
        Thread.Sleep(7000);
        Assert.DoesNotContain("status", Jobs());
        AsPage(window, "{\"kind\":\"print-settings\",\"enabled\":true}");
        Until(() => Jobs().Contains("\"status\":\"done\""), "the job printed once printing is on again");
    }
}
