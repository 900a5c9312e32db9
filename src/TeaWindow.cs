/*
 * Hosts the cashier web app from Server in an embedded WebView2 browser and gives it native
 * services through web messages: receipt printing with speech, capability reports and session
 * hand-off. When the page reports an admin or cashier session, the window copies the browser's
 * cookies and CSRF token so that background HTTP calls run as that user. A 3-second timer polls
 * for due reservations and claimable print jobs. A one-minute timer checks for client updates, and
 * an hourly timer, started only for admins, checks server storage and updates. Flags such as
 * archiving, printingReceipt, pollingOrders and updating keep these UI-thread tasks from
 * overlapping, and sessionEpoch lets work already in flight notice that the login changed.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

sealed class TeaWindow : Form {
    /// <summary>
    /// TEA_SERVER overrides the default. OnMessage compares this value with
    /// GetLeftPart(UriPartial.Authority) of each message source, which has no trailing slash or
    /// path, so the value must be just scheme and host (and port) for any message to be accepted.
    /// </summary>
    internal static readonly string Server = Environment.GetEnvironmentVariable("TEA_SERVER") ?? "https://203.0.113.10";
    private readonly WebView2 web = new WebView2();
    /// <summary>
    /// Hourly timer: runs Archive(false) and then CheckUpdate. OnMessage starts it only for admin
    /// sessions and stops it on every session message.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer();
    private readonly System.Windows.Forms.Timer orderTimer = new System.Windows.Forms.Timer();
    private bool pollingOrders;
    /// <summary>
    /// Set by the page's print-settings message. While false, PollOrders still shows reservation
    /// reminders but claims no print jobs.
    /// </summary>
    private bool automaticPrinting = true;
    private string clientRole;
    private DateTime lastReservationCheck = DateTime.MinValue;
    /// <summary>
    /// Keys have the form "id:starts:version" and are persisted to reservation-notices.txt, so a
    /// reminder shows once across restarts. A changed start time or version forms a new key and
    /// shows again.
    /// </summary>
    private readonly HashSet<string> reservationNotices = new HashSet<string>();
    /// <summary>
    /// Lifts the serializer's default length limit so that large server responses and page messages
    /// still deserialize.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    /// <summary>
    /// cookies and csrf stay null unless the page reported an admin or cashier session; PollOrders
    /// and Archive check them before any request.
    /// </summary>
    private CookieContainer cookies;
    private string csrf;
    private bool archiving;
    /// <summary>
    /// Incremented on each session message. Background work captures it first and compares after
    /// awaiting, discarding results from an older login. It is volatile because the archive
    /// delegate reads it on a thread-pool thread.
    /// </summary>
    private volatile int sessionEpoch;
    private string archiveFolder;
    private DateTime lastArchive = DateTime.MinValue;
    private readonly ToolStripStatusLabel status = new ToolStripStatusLabel("Connecting...");
    private readonly string profile;
    /// <summary>
    /// Shared by page print requests and PollOrders so only one receipt prints at a time.
    /// ApplyUpdate also refuses to run while it is set.
    /// </summary>
    private bool printingReceipt;
    private bool updating;
    private bool checkingUpdate;
    private readonly ToolStripButton updateButton = new ToolStripButton("检查更新");
    /// <summary>
    /// Holds the client-info response once CheckUpdate finds a newer version; the toolbar button
    /// then applies the update instead of checking again.
    /// </summary>
    private Dictionary<string, object> availableUpdate;
    private readonly SpeechSynthesizer speaker = new SpeechSynthesizer();
    internal TeaWindow() {
        Text = "清风茶舍 - 收银客户端";
        Width = 1280; Height = 900;
        MinimumSize = new Size(850, 600);
        StartPosition = FormStartPosition.CenterScreen;
        // The profile folder holds browser data, printer.txt, archive-folder.txt, reservation
        // notices, the log and update staging folders.
        profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalteNex");
        Directory.CreateDirectory(profile);
        archiveFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "清风茶舍存档", "203.0.113.10");
        string preference = Path.Combine(profile, "archive-folder.txt");
        // A saved folder choice in archive-folder.txt replaces the default under Documents.
        if (File.Exists(preference)) archiveFolder = File.ReadAllText(preference).Trim();
        ToolStrip toolbar = new ToolStrip();
        toolbar.Items.Add(updateButton);
        // The same button checks for an update, or installs it once one has been found.
        updateButton.Click += async delegate { if (availableUpdate != null) await ApplyUpdate(); else await CheckUpdate(true); };
        toolbar.Items.Add("刷新", null, delegate { if (web.CoreWebView2 != null) web.Reload(); });
        toolbar.Items.Add("存档目录", null, delegate {
            Directory.CreateDirectory(archiveFolder);
            Process.Start(new ProcessStartInfo(archiveFolder) { UseShellExecute = true });
        });
        toolbar.Items.Add("更改存档目录", null, delegate {
            // Changing the folder is ignored while an archive runs.
            if (archiving) return;
            using (var picker = new FolderBrowserDialog()) {
                picker.SelectedPath = archiveFolder;
                if (picker.ShowDialog() == DialogResult.OK) {
                    archiveFolder = picker.SelectedPath;
                    File.WriteAllText(preference, archiveFolder);
                }
            }
        });
        toolbar.Items.Add("立即存档", null, async delegate { await Archive(true); });
        toolbar.Items.Add("打印机设置", null, delegate {
            using (var doc = new PrintDocument())
            using (var dialog = new PrintDialog()) {
                dialog.Document = doc;
                if (dialog.ShowDialog() == DialogResult.OK) {
                    // The chosen printer name is saved for ReceiptPrinter. The page is then told
                    // again whether receipt printing is available.
                    File.WriteAllText(Path.Combine(profile, "printer.txt"), doc.PrinterSettings.PrinterName);
                    SendCapabilities();
                }
            }
        });
        StatusStrip footer = new StatusStrip();
        footer.Items.Add(status);
        web.Dock = DockStyle.Fill;
        Controls.Add(web); Controls.Add(toolbar); Controls.Add(footer);
        toolbar.Dock = DockStyle.Top; footer.Dock = DockStyle.Bottom;
        // 3600000 ms is one hour.
        timer.Interval = 3600000;
        timer.Tick += async delegate { await Archive(false); await CheckUpdate(false); };
        updateTimer.Interval = 60000;
        updateTimer.Tick += async delegate { await CheckUpdate(false); };
        // The browser starts after the window is shown, not in the constructor.
        Shown += async delegate { await Initialize(); };
        orderTimer.Interval = 3000;
        orderTimer.Tick += async delegate { await PollOrders(); };
        // Stopping the timers ensures no tick runs against a closed window; the speech synthesizer
        // is released here.
        FormClosed += delegate { timer.Stop(); updateTimer.Stop(); orderTimer.Stop(); speaker.Dispose(); };
    }
    private async Task Initialize() {
        try {
            // Keeping the browser's user data under the profile folder preserves the web login
            // between runs.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(profile, "browser"));
            await web.EnsureCoreWebView2Async(environment);
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.WebMessageReceived += OnMessage;
            // No in-app popups are opened. Absolute http or https links go to the default browser,
            // and any other scheme is dropped.
            web.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
                e.Handled = true;
                Uri target;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out target) && (target.Scheme == "https" || target.Scheme == "http"))
                    Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
            };
            web.CoreWebView2.Navigate(Server + "/?client=windows");
            status.Text = "已连接服务器 · " + new Uri(Server).Host;
            // orderTimer starts before anyone logs in; PollOrders returns early until a staff
            // session exists.
            await CheckUpdate(false);
            updateTimer.Start();
            orderTimer.Start();
        } catch (Exception error) {
            status.Text = "客户端组件不可用";
            MessageBox.Show("请安装 Microsoft Edge WebView2 Runtime 后重新打开客户端。\n" + error.Message, "客户端初始化");
            Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true });
        }
    }
    /// <summary>
    /// async void handler, so every exception, including a missing "kind" key or a bad cast, is
    /// caught and logged rather than escaping. Messages not from Server are ignored, and the
    /// handler dispatches on kind: print-settings, capabilities, print-receipt and session; others
    /// are ignored.
    /// </summary>
    private async void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        try {
            Uri source = new Uri(e.Source);
            if (source.GetLeftPart(UriPartial.Authority) != Server) return;
            var message = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
            if ((string)message["kind"] == "print-settings") {
                // A missing "enabled" field turns automatic printing off.
                automaticPrinting = message.ContainsKey("enabled") && Convert.ToBoolean(message["enabled"]);
                return;
            }
            if ((string)message["kind"] == "capabilities") {
                SendCapabilities();
                return;
            }
            if ((string)message["kind"] == "print-receipt") {
                int id = Convert.ToInt32(message["id"]);
                // A busy printer is answered at once with a failed result carrying the same id, so
                // the page can match the reply to its request.
                if (printingReceipt) {
                    web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new {
                        type = "print-result",
                        id,
                        ok = false,
                        error = "打印机正在处理上一张小票"
                    }));
                    return;
                }
                printingReceipt = true;
                try {
                    string speech = Convert.ToString(message["speech"]);
                    // Speech starts without waiting, and a speech failure is only logged; printing
                    // still proceeds.
                    try { speaker.SpeakAsync(speech); } catch (Exception speechError) { Log("语音：" + speechError.Message); }
                    var lines = ReceiptLines(message["lines"]);
                    // Printing runs on the thread pool so the window stays responsive while the
                    // spooler works.
                    await Task.Run(() => PrintReceipt(lines));
                    web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new {
                        type = "print-result",
                        id,
                        ok = true
                    }));
                } catch (Exception printError) {
                    Log(printError.ToString());
                    web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new {
                        type = "print-result",
                        id,
                        ok = false,
                        error = printError.Message
                    }));
                } finally {
                    // Cleared on success and failure alike, so a failed print never blocks later
                    // receipts.
                    printingReceipt = false;
                }
                return;
            }
            // Every session message, including logout, bumps the epoch, clears credentials and
            // stops the hourly timer before the role is checked. Roles other than admin or cashier
            // therefore leave no usable credentials.
            if ((string)message["kind"] != "session") return;
            sessionEpoch++;
            clientRole = message.ContainsKey("role") ? Convert.ToString(message["role"]) : null;
            timer.Stop();
            cookies = null; csrf = null;
            if (clientRole != "admin" && clientRole != "cashier") return;
            csrf = (string)message["csrf"];
            // The browser's cookies for Server are copied into a CookieContainer so that Request
            // can send them with HttpWebRequest.
            var cookieList = await web.CoreWebView2.CookieManager.GetCookiesAsync(Server);
            cookies = new CookieContainer();
            foreach (var cookie in cookieList) cookies.Add(new Uri(Server), new Cookie(cookie.Name, cookie.Value, cookie.Path));
            // Only admins get the hourly timer and an immediate storage check.
            if (clientRole == "admin") {
                timer.Start();
                await Archive(false);
            }
        } catch (Exception error) { Log(error.Message); }
    }
    /// <summary>
    /// Resolves the receipt printer in order: the saved printer.txt name if it is still valid, then
    /// the first installed printer whose name contains "X66" (case-insensitive), then the system
    /// default if its name contains "BTP". Returns null when none match, which disables receipt
    /// printing.
    /// </summary>
    private string ReceiptPrinter() {
        string preference = Path.Combine(profile, "printer.txt");
        if (File.Exists(preference)) {
            string chosen = File.ReadAllText(preference).Trim();
            if (new PrinterSettings { PrinterName = chosen }.IsValid) return chosen;
        }
        foreach (string printer in PrinterSettings.InstalledPrinters)
            if (printer.IndexOf("X66", StringComparison.OrdinalIgnoreCase) >= 0) return printer;
        string systemDefault = new PrinterSettings().PrinterName;
        return systemDefault.IndexOf("BTP", StringComparison.OrdinalIgnoreCase) >= 0 ? systemDefault : null;
    }
    /// <summary>
    /// Accepts a deserialized JSON array of strings. A string is rejected explicitly because it is
    /// itself enumerable as characters. For example, ["Tea", 5] throws at the second item, and []
    /// throws as empty.
    /// </summary>
    internal static List<string> ReceiptLines(object value) {
        var values = value as IEnumerable;
        if (values == null || value is string) throw new InvalidOperationException("小票内容格式无效");
        var lines = new List<string>();
        foreach (var item in values) {
            if (!(item is string)) throw new InvalidOperationException("小票行必须是文字");
            lines.Add((string)item);
        }
        if (lines.Count == 0) throw new InvalidOperationException("小票内容不能为空");
        return lines;
    }
    private void SendCapabilities() {
        // Does nothing before the browser is ready. printReceipt is true only when ReceiptPrinter
        // resolves a printer.
        if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new {
            type = "capabilities",
            archive = true,
            printing = true,
            printReceipt = ReceiptPrinter() != null,
            client = ClientUpdater.Version
        }));
    }
    private async Task PollOrders() {
        // Skipped while another poll or any print is running, or without a staff session. The
        // epoch, cookie jar and token are captured so that every request in this poll uses the
        // same login even if a session message arrives mid-await.
        if (pollingOrders || printingReceipt || cookies == null || csrf == null ||
            (clientRole != "admin" && clientRole != "cashier")) return;
        pollingOrders = true;
        int epoch = sessionEpoch;
        CookieContainer jar = cookies;
        string token = csrf;
        Func<byte[]> dueRequest = () => Request("/api/reservations/due", "GET", null, jar, token);
        Func<byte[]> claimRequest = () => Request("/api/print-jobs/claim", "POST", new { }, jar, token);
        try {
            // Reservations are checked at most every 30 seconds although polls run every 3. The
            // timestamp is set before the request, so a failed request also waits the full
            // interval.
            if (DateTime.UtcNow - lastReservationCheck > TimeSpan.FromSeconds(30)) {
                lastReservationCheck = DateTime.UtcNow;
                var dueData = await Task.Run(dueRequest);
                var dueResult = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(dueData));
                if (epoch != sessionEpoch) return;
                string noticeFile = Path.Combine(profile, "reservation-notices.txt");
                // Keys from the notice file are merged into the set on each check; none are
                // removed.
                if (File.Exists(noticeFile)) foreach (string notice in File.ReadAllLines(noticeFile)) reservationNotices.Add(notice);
                foreach (object entry in (IEnumerable)dueResult["entries"]) {
                    var reservation = (Dictionary<string, object>)entry;
                    string notice = Convert.ToString(reservation["id"]) + ":" +
                        Convert.ToString(reservation["starts"]) + ":" +
                        Convert.ToString(reservation["version"]);
                    // HashSet.Add returns false for a key already shown, which skips it. The file
                    // is rewritten before the popup appears, so the key is saved even if the
                    // client closes right after.
                    if (!reservationNotices.Add(notice)) continue;
                    File.WriteAllLines(noticeFile, reservationNotices);
                    // The popup is modeless and topmost, so polling and the main window keep
                    // running while it is open.
                    var popup = new Form {
                        Text = "预订单提醒",
                        Width = 460,
                        Height = 210,
                        TopMost = true,
                        StartPosition = FormStartPosition.CenterScreen
                    };
                    var label = new Label {
                        Dock = DockStyle.Fill,
                        Padding = new Padding(18),
                        Text = "是否向客户确定到店时间\n\n" +
                            Convert.ToString(reservation["customer"]) + " · " + Convert.ToString(reservation["phone"]) +
                            "\n预订时间：" + Convert.ToString(reservation["starts"])
                    };
                    var close = new Button { Text = "知道了", Dock = DockStyle.Bottom, Height = 40 };
                    close.Click += delegate { popup.Close(); };
                    popup.Controls.Add(label); popup.Controls.Add(close);
                    popup.Show();
                }
            }
            // A print job is claimed only with automatic printing on, a resolvable printer and an
            // unchanged session.
            if (!automaticPrinting || ReceiptPrinter() == null || epoch != sessionEpoch) return;
            // Set before claiming, so page print requests are refused from the claim until
            // completion is reported.
            printingReceipt = true;
            var claimData = await Task.Run(claimRequest);
            var claim = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(claimData));
            // A null job means nothing is queued; the finally block still clears both flags.
            if (claim["job"] == null) return;
            var job = (Dictionary<string, object>)claim["job"];
            // Completion is reported whether printing succeeded or failed, with the failure
            // message in error.
            bool ok = false; string error = "";
            try {
                var lines = ReceiptLines(job["lines"]);
                try {
                    speaker.SpeakAsync(Convert.ToString(job["speech"]));
                } catch (Exception speechError) {
                    Log(speechError.ToString());
                }
                await Task.Run(() => PrintReceipt(lines));
                ok = true;
            }
            catch (Exception printError) { error = printError.Message; Log(printError.ToString()); }
            // The job's claim value is echoed back with the result. If this request fails, the
            // outer catch only logs it.
            await Task.Run(() => Request("/api/print-jobs/" + Convert.ToString(job["id"]) + "/complete", "POST",
                new { claim = job["claim"], ok, error }, jar, token));
        } catch (Exception error) {
            Log(error.ToString());
        } finally {
            printingReceipt = false;
            pollingOrders = false;
        }
    }
    /// <summary>
    /// Builds a print job sized to the receipt and prints it synchronously on the calling thread.
    /// The text is wrapped to the measured printable width during the first page event.
    /// </summary>
    private void PrintReceipt(List<string> lines) {
        using (var document = new PrintDocument()) {
            const string fontFamily = "Microsoft YaHei";
            using (var font = new Font(fontFamily, 9)) {
                int index = 0;
                int reserved = 0;
                // Estimates printed rows at 22 characters each, with at least one row per line. A
                // 30-character line counts (30+21)/22 = 2 rows, and an empty line counts 1.
                foreach (string sourceLine in lines) reserved += Math.Max(1, (sourceLine.Length + 21) / 22);
                string printer = ReceiptPrinter();
                if (printer == null) throw new InvalidOperationException("请在客户端打印机设置中选择 BTP-X66");
                document.PrinterSettings.PrinterName = printer;
                if (!document.PrinterSettings.IsValid) throw new InvalidOperationException("未找到打印机，请连接 BTP-X66 并在客户端打印机设置中选择它");
                document.DocumentName = "清风茶舍点单小票";
                // StandardPrintController prints without a progress dialog.
                document.PrintController = new StandardPrintController();
                document.OriginAtMargins = false;
                document.DefaultPageSettings.Margins = new Margins(4, 4, 4, 4);
                // Width 315 hundredths of an inch is about 80 mm. Height is reserved*22+45,
                // clamped to 200–1100: 10 rows give 265, 3 rows give 111 raised to 200, and 60
                // rows give 1365 capped at 1100, with the rest going to further pages.
                document.DefaultPageSettings.PaperSize = new PaperSize("80mm Receipt", 315,
                    Math.Min(1100, Math.Max(200, reserved * 22 + 45)));
                var wrapped = new List<string>();
                // Runs once per page. wrapped is filled only on the first page, and index carries
                // over so each page continues where the last stopped.
                document.PrintPage += delegate(object sender, PrintPageEventArgs args) {
                    float printableLeft = Math.Max(0, args.PageSettings.PrintableArea.Left);
                    float printableRight = Math.Min(args.PageBounds.Width, args.PageSettings.PrintableArea.Right);
                    // The column is the printable width minus 8, capped at 285 and at least 1,
                    // centered in the printable area. HardMarginX is subtracted because with
                    // OriginAtMargins false the drawing origin sits at the printable corner. For
                    // example, printable 10–300 gives width 282 and left 14 minus HardMarginX.
                    float width = Math.Min(285, Math.Max(1, printableRight - printableLeft - 8));
                    float left = printableLeft + (printableRight - printableLeft - width) / 2 - args.PageSettings.HardMarginX;
                    if (wrapped.Count == 0) {
                        foreach (string source in lines) {
                            string current = "";
                            foreach (char character in source) {
                                // Breaks before the character that would overflow the width. A
                                // single character wider than the column still goes on its own
                                // line, and an empty source line yields a blank row.
                                if (args.Graphics.MeasureString(current + character, font).Width > width && current.Length > 0) {
                                    wrapped.Add(current);
                                    current = "";
                                }
                                current += character;
                            }
                            wrapped.Add(current);
                        }
                    }
                    // Rows are the font height plus 4, starting at y 4 and stopping 25 units above
                    // the page bottom; the remaining rows set HasMorePages.
                    float y = 4, height = font.GetHeight(args.Graphics) + 4;
                    float bottom = args.PageBounds.Height - 25;
                    while (index < wrapped.Count && y + height < bottom) {
                        DrawReceiptLine(args.Graphics, wrapped[index++], font, left, y, width, height);
                        y += height;
                    }
                    args.HasMorePages = index < wrapped.Count;
                };
                document.Print();
            }
        }
    }
    /// <summary>
    /// Draws one pre-wrapped line centered in its row. NoWrap keeps GDI+ from wrapping it a second
    /// time.
    /// </summary>
    private static void DrawReceiptLine(Graphics graphics, string text, Font font, float left, float y, float width, float height) {
        using (var format = new StringFormat()) {
            format.Alignment = StringAlignment.Center;
            format.LineAlignment = StringAlignment.Near;
            format.FormatFlags = StringFormatFlags.NoWrap;
            graphics.DrawString(text, font, Brushes.Black, new RectangleF(left, y, width, height), format);
        }
    }
    /// <summary>
    /// Synchronous request used from thread-pool work. It sends the captured cookies and CSRF
    /// header plus a JSON body when body is non-null, with a 120-second timeout, and returns the
    /// raw response bytes. Error statuses make GetResponse throw WebException.
    /// </summary>
    private byte[] Request(string path, string method, object body, CookieContainer jar, string token) {
        var request = (HttpWebRequest)WebRequest.Create(Server + path);
        request.Method = method; request.CookieContainer = jar; request.Timeout = 120000;
        request.Headers["X-CSRF-Token"] = token;
        if (body != null) {
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
            request.ContentType = "application/json";
            request.ContentLength = data.Length;
            using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
        }
        using (var response = request.GetResponse())
        using (var stream = response.GetResponseStream())
        using (var buffer = new MemoryStream()) { stream.CopyTo(buffer); return buffer.ToArray(); }
    }
    private Dictionary<string, object> ClientInfo() {
        // Fetched through ClientUpdater without the session cookies, so update checks work before
        // login.
        byte[] data = ClientUpdater.Fetch(Server + "/api/client-info");
        return json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
    }
    /// <summary>
    /// Skipped while a check or update is running. Only a strictly newer version sets
    /// availableUpdate; an unparsable version changes nothing. Errors and the "already current"
    /// status are shown only for manual checks.
    /// </summary>
    private async Task CheckUpdate(bool manual) {
        if (checkingUpdate || updating) return;
        checkingUpdate = true;
        try {
            var info = await Task.Run(ClientInfo);
            Version remote, current;
            if (Version.TryParse((string)info["version"], out remote) && Version.TryParse(ClientUpdater.Version, out current)) {
                if (remote > current) {
                    availableUpdate = info;
                    updateButton.Text = "立即更新 " + remote;
                    status.Text = "发现新版客户端，点击顶部立即更新";
                } else if (manual) status.Text = "客户端已是最新版本 " + ClientUpdater.Version;
            }
        } catch (Exception error) {
            if (manual) status.Text = "检查更新失败：" + error.Message;
        } finally { checkingUpdate = false; }
    }
    private async Task ApplyUpdate() {
        // Refused while an archive or print is running, and after the user declines the
        // confirmation.
        if (updating || availableUpdate == null) return;
        if (archiving || printingReceipt) {
            status.Text = "请等待存档或打印完成后更新";
            return;
        }
        if (MessageBox.Show("更新会关闭并重启客户端，请先提交当前未保存的点单。是否现在更新？", "更新客户端",
                MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        updating = true;
        updateButton.Enabled = false;
        try {
            string expected = (string)availableUpdate["sha256"];
            // Each attempt stages into a fresh GUID-named folder.
            string stage = Path.Combine(profile, "updates", Guid.NewGuid().ToString("N"));
            string root = AppDomain.CurrentDomain.BaseDirectory;
            int pid = Process.GetCurrentProcess().Id;
            // The download and ClientUpdater.Prepare run off the UI thread. Prepare receives the
            // expected SHA-256, the install folder, the staging folder and this process id, and
            // returns the script path.
            string scriptPath = await Task.Run(delegate {
                var downloaded = ClientUpdater.Fetch(Server + "/download/tea-client.zip");
                return ClientUpdater.Prepare(downloaded, expected, root, stage, pid);
            });
            var helper = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath + "\"") {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
            };
            // The hidden PowerShell helper is started first, then the window closes.
            Process.Start(helper);
            Close();
        } catch (Exception error) {
            // On failure the running client stays, and the button is enabled again for another
            // try.
            status.Text = "更新未完成，当前客户端保留：" + error.Message;
            updating = false;
            updateButton.Enabled = true;
        }
    }
    private async Task Archive(bool force) {
        // Without staff credentials only a hint is shown. With force false, only the server's
        // storage usage is read; force true creates, downloads, verifies, stores and confirms an
        // archive.
        if (cookies == null || String.IsNullOrEmpty(csrf)) { status.Text = "管理员登录后自动存档"; return; }
        if (archiving) return;
        archiving = true;
        CookieContainer jar = cookies;
        string token = csrf;
        // Folder, credentials and epoch are captured so that later changes do not affect this run.
        string folder = archiveFolder;
        int epoch = sessionEpoch;
        status.Text = "正在下载并校验本地存档...";
        Func<string> archiveWork = delegate {
            if (!force) {
                var info = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Request("/api/storage", "GET", null, jar, token)));
                return Convert.ToBoolean(info["warning"])
                    ? "服务器使用率达到80%，请立即存档并在网页校验后清理"
                    : "服务器数据全部保留 · 磁盘使用 " + info["disk_percent"] + "%";
            }
            Directory.CreateDirectory(folder);
            // The server creates the archive and returns its id and expected hash.
            var created = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Request("/api/archives", "POST", new { }, jar, token)));
            string id = (string)created["id"];
            string expected = (string)created["hash"];
            var downloaded = Request("/api/archives/" + id + "/download", "GET", null, jar, token);
            string output = Path.Combine(folder, "tea-archive-" + id + ".zip");
            string partial = output + ".partial";
            // CreateNew throws if a .partial file for this id already exists. Flush(true) forces
            // the data to disk before it is hashed.
            using (var file = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                file.Write(downloaded, 0, downloaded.Length);
                file.Flush(true);
            }
            string actual;
            using (var hash = SHA256.Create())
            using (var input = File.OpenRead(partial)) actual = BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
            if (actual != expected) throw new InvalidDataException("存档校验失败，云端记录未清理");
            // The zip must contain records.json with schema 1 and a server equal to Server's host.
            using (var archive = ZipFile.OpenRead(partial)) {
                var records = archive.GetEntry("records.json");
                if (records == null) throw new InvalidDataException("存档格式无效，云端记录未清理");
                using (var reader = new StreamReader(records.Open(), Encoding.UTF8)) {
                    var info = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    if (Convert.ToInt32(info["schema"]) != 1 || (string)info["server"] != new Uri(Server).Host)
                        throw new InvalidDataException("存档来源不匹配");
                }
            }
            // The file is renamed to its final name only after every check passes, and a .sha256
            // file holding the hash is written beside it.
            File.Move(partial, output);
            File.WriteAllText(output + ".sha256", actual, Encoding.ASCII);
            // If the login changed, the local file is kept but the confirm step is skipped.
            if (epoch != sessionEpoch) throw new OperationCanceledException("登录状态已改变，本地存档已保存，未清理云端");
            // Confirmation sends the verified hash. The response is parsed only so that a
            // malformed reply counts as a failure.
            json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Request("/api/archives/" + id + "/confirm", "POST", new { hash = actual }, jar, token)));
            return "本地存档成功，云端数据保留；需要清理时在网页存档窗口校验文件 · " + folder;
        };
        try {
            string result = await Task.Run(archiveWork);
            lastArchive = DateTime.Now;
            status.Text = result;
            Log(result);
            // The window may have closed during the archive, so disposal and browser readiness are
            // checked before notifying the page.
            if (!IsDisposed && web.CoreWebView2 != null)
                web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "archive-status", text = result }));
        } catch (Exception error) {
            status.Text = "存档未完成，未确认的云端记录保留 · " + error.Message;
            Log(error.ToString());
        } finally { archiving = false; }
    }
    /// <summary>
    /// Appends a timestamped line to archive.log. Every error is swallowed, so logging never throws
    /// into a caller.
    /// </summary>
    private void Log(string text) {
        try { File.AppendAllText(Path.Combine(profile, "archive.log"), DateTime.Now.ToString("s") + " " + text + Environment.NewLine, Encoding.UTF8); }
        catch { }
    }
}
