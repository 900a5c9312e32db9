// Runs TeaWindow as the program does, on a UI thread of its own, against the stub server hosted in this process.
// A test acts as a person would: toolbar buttons, the stand-in browser's input line (posting as the page), the status bar.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One server, one data folder and one UI thread serve the whole run for every test class. That is
/// why test parallelization is disabled and why each test resets the role and the data files.
/// </summary>
public abstract class WindowTests : IDisposable {
    protected static readonly string Data = NewFolder();
    protected static readonly TeaServer Server;
    private static Control ui;

    static WindowTests() {
        // Binding to port 0 lets the system pick a free port, and the listener is stopped so that
        // the server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new TeaServer(port, Data, "admin");
        Server.Start();
        Environment.SetEnvironmentVariable("TEA_SERVER", "http://127.0.0.1:" + port);
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "bin"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var ready = new ManualResetEventSlim();
        Control created = null;
        var thread = new Thread(delegate() {
            // The handle is created before ready is set, because Invoke needs a control with a
            // handle; Application.Run then keeps the message loop running for every later Invoke.
            created = new Control();
            created.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        ui = created;
    }

    protected WindowTests() {
        Server.Role = "admin";
        // Only these files are removed, so archives the server built stay behind.
        foreach (string name in new[] { "print-jobs.json", "reservations.json", "tea-client.zip", "tea-client.version" })
            File.Delete(Path.Combine(Data, name));
    }

    public void Dispose() {
        // The list is copied first, because closing a form removes it from Application.OpenForms.
        Ui(() => { foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Close(); return 0; });
    }

    protected static string NewFolder() {
        string folder = Path.Combine(Path.GetTempPath(), "raltenex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Runs work on the UI thread and waits for its result; every control access in the tests goes
    /// through here.
    /// </summary>
    protected static T Ui<T>(Func<T> work) { return (T)ui.Invoke(work); }

    /// <summary>
    /// Polls on the UI thread every 100 ms and throws a TimeoutException naming what was awaited
    /// once the given seconds have passed.
    /// </summary>
    protected static void Until(Func<bool> done, string what, int seconds = 30) {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!Ui(done)) {
            if (DateTime.Now > end) throw new TimeoutException(what);
            Thread.Sleep(100);
        }
    }

    // Opens the client with its profile in home/RalteNex, as the program does with ~/.local/share.
    internal static TeaWindow Open(string home) {
        return Ui(() => {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            var window = new TeaWindow();
            window.Show();
            return window;
        });
    }

    protected static IEnumerable<Control> All(Control parent) {
        foreach (Control child in parent.Controls) {
            yield return child;
            foreach (Control inner in All(child)) yield return inner;
        }
    }

    internal static string Status(TeaWindow window) {
        return Ui(() => window.Controls.OfType<StatusStrip>().First().Items[0].Text);
    }

    internal static string Page(TeaWindow window) {
        return Ui(() => All(window).OfType<TextBox>().First(box => box.Multiline).Text);
    }

    internal static ToolStripItem Item(TeaWindow window, string text) {
        // StatusStrip is itself a ToolStrip, so it is excluded to reach the toolbar. Items match
        // by prefix, so 立即更新 finds 立即更新 1.5.0, and null comes back when nothing matches.
        return Ui(() => window.Controls.OfType<ToolStrip>().First(bar => !(bar is StatusStrip)).Items.Cast<ToolStripItem>().FirstOrDefault(item => item.Text.StartsWith(text)));
    }

    // Clicks without waiting, so that a dialog the click opens can be answered.
    internal static void Click(TeaWindow window, string text) {
        var item = Item(window, text);
        ui.BeginInvoke((Action)item.PerformClick);
    }

    internal static void AsPage(TeaWindow window, params string[] lines) {
        Ui(() => {
            var input = All(window).OfType<TextBox>().First(box => !box.Multiline);
            var send = All(window).OfType<Button>().First(button => button.Text == "发送");
            // All lines go in one UI call, so they reach the client back to back and in order.
            foreach (string line in lines) { input.Text = line; send.PerformClick(); }
            return 0;
        });
    }

    protected static byte[] Package(params string[] names) {
        using (var buffer = new MemoryStream()) {
            // The archive is disposed before ToArray so that its central directory is written, and
            // leaveOpen keeps the buffer usable. Each entry sits under RalteNex/ and holds its own
            // name as text.
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                foreach (string name in names)
                    using (var writer = new StreamWriter(zip.CreateEntry("RalteNex/" + name).Open())) writer.Write(name);
            return buffer.ToArray();
        }
    }
}
