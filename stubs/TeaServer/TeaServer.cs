// Stand-in for the tea shop's web server (清风茶舍), which cannot be had here: the page that opens a session and the
// API the cashier client calls, on http://127.0.0.1:PORT/. Its data folder holds the client package (tea-client.zip and
// tea-client.version), print-jobs.json, reservations.json and the archives it builds (archives/).
// Usage: TeaServer.exe PORT [DATA-FOLDER] [admin|cashier|guest]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class TeaServer {
    public string Role;
    private readonly string data;
    private readonly HttpListener listener = new HttpListener();
    private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    private readonly object gate = new object();

    public TeaServer(int port, string dataFolder, string role) {
        data = Path.GetFullPath(dataFolder);
        Role = role;
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    static void Main(string[] args) {
        var server = new TeaServer(int.Parse(args[0]), args.Length > 1 ? args[1] : "data", args.Length > 2 ? args[2] : "admin");
        server.Start();
        Console.WriteLine("清风茶舍 stub server on http://127.0.0.1:" + args[0] + "/ · role " + server.Role + " · data " + server.data);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start() {
        Directory.CreateDirectory(data);
        listener.Start();
        new Thread(delegate() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
            }
        }) { IsBackground = true }.Start();
    }

    public void Stop() { listener.Close(); }

    private static string Random() {
        var bytes = new byte[16];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    private static string Sha256(byte[] bytes) {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    private void Handle(HttpListenerContext context) {
        var request = context.Request;
        var response = context.Response;
        try {
            string path = request.Url.AbsolutePath, method = request.HttpMethod;
            string[] parts = path.Trim('/').Split('/');
            string package = Path.Combine(data, "tea-client.zip");
            if (path == "/") {
                string session = Random(), csrf = Random();
                lock (gate) sessions[session] = csrf;
                response.AppendHeader("Set-Cookie", "tea_session=" + session + "; Path=/; HttpOnly");
                string page = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>清风茶舍</title></head><body>" +
                    "<h1>清风茶舍</h1><p>当前登录角色：" + Role + "</p><script>\n" +
                    "chrome.webview.postMessage(" + json.Serialize(new { kind = "session", role = Role, csrf }) + ");\n" +
                    "chrome.webview.postMessage({\"kind\":\"capabilities\"});\n</script></body></html>";
                Send(response, 200, Encoding.UTF8.GetBytes(page), "text/html; charset=utf-8");
            } else if (path == "/api/client-info" || path == "/download/tea-client.zip") {
                if (!File.Exists(package)) { Send(response, 404, null, null); return; }
                byte[] bytes = File.ReadAllBytes(package);
                if (path == "/download/tea-client.zip") Send(response, 200, bytes, "application/zip");
                else Reply(response, 200, new { version = File.ReadAllText(Path.Combine(data, "tea-client.version")).Trim(), sha256 = Sha256(bytes) });
            } else if (!path.StartsWith("/api/") || !Authorized(request)) {
                Send(response, path.StartsWith("/api/") ? 403 : 404, null, null);
            } else if (path == "/api/storage" && method == "GET") {
                var drive = DriveInfo.GetDrives().Where(d => data.StartsWith(d.Name)).OrderByDescending(d => d.Name.Length).First();
                int percent = (int)((drive.TotalSize - drive.TotalFreeSpace) * 100 / drive.TotalSize);
                Reply(response, 200, new { disk_percent = percent, warning = percent >= 80 });
            } else if (path == "/api/archives" && method == "POST") {
                string id = DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + Random().Substring(0, 6);
                var records = new Dictionary<string, object> {
                    { "schema", 1 }, { "server", request.Url.Host },
                    { "reservations", Load("reservations.json") }, { "print_jobs", Load("print-jobs.json") }
                };
                byte[] zip;
                using (var buffer = new MemoryStream()) {
                    using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                    using (var writer = new StreamWriter(archive.CreateEntry("records.json").Open(), new UTF8Encoding(false)))
                        writer.Write(json.Serialize(records));
                    zip = buffer.ToArray();
                }
                Directory.CreateDirectory(Path.Combine(data, "archives"));
                File.WriteAllBytes(Path.Combine(data, "archives", id + ".zip"), zip);
                Reply(response, 200, new { id, hash = Sha256(zip) });
            } else if (parts.Length == 4 && parts[1] == "archives") {
                string file = Path.Combine(data, "archives", Path.GetFileName(parts[2]) + ".zip");
                if (!File.Exists(file)) { Send(response, 404, null, null); return; }
                if (parts[3] == "download" && method == "GET") { Send(response, 200, File.ReadAllBytes(file), "application/zip"); return; }
                if (parts[3] != "confirm" || method != "POST") { Send(response, 404, null, null); return; }
                string hash = Convert.ToString(Body(request)["hash"]);
                if (hash != Sha256(File.ReadAllBytes(file))) { Send(response, 409, null, null); return; }
                File.WriteAllText(Path.ChangeExtension(file, ".confirmed"), hash);
                Console.WriteLine("archive " + parts[2] + " confirmed; the server keeps its data");
                Reply(response, 200, new { confirmed = true });
            } else if (path == "/api/print-jobs/claim" && method == "POST") {
                lock (gate) {
                    var jobs = Load("print-jobs.json");
                    var job = jobs.FirstOrDefault(j => !j.ContainsKey("status"));
                    if (job == null) { Reply(response, 200, new { job = (object)null }); return; }
                    job["status"] = "claimed"; job["claim"] = Random();
                    Save("print-jobs.json", jobs);
                    Reply(response, 200, new { job = new { id = job["id"], claim = job["claim"], lines = job["lines"], speech = job["speech"] } });
                }
            } else if (parts.Length == 4 && parts[1] == "print-jobs" && parts[3] == "complete" && method == "POST") {
                var result = Body(request);
                lock (gate) {
                    var jobs = Load("print-jobs.json");
                    var job = jobs.FirstOrDefault(j => Convert.ToString(j["id"]) == parts[2]);
                    if (job == null) { Send(response, 404, null, null); return; }
                    if (!job.ContainsKey("claim") || (string)job["status"] != "claimed" || Convert.ToString(result["claim"]) != (string)job["claim"]) { Send(response, 409, null, null); return; }
                    job["status"] = "done"; job["ok"] = result["ok"]; job["error"] = result["error"];
                    Save("print-jobs.json", jobs);
                    Console.WriteLine("print job " + parts[2] + (Convert.ToBoolean(result["ok"]) ? " printed" : " failed: " + result["error"]));
                }
                Reply(response, 200, new { ok = true });
            } else if (path == "/api/reservations/due" && method == "GET") {
                DateTime now = DateTime.Now;
                var due = Load("reservations.json").Where(r => {
                    DateTime starts = DateTime.Parse(Convert.ToString(r["starts"]), CultureInfo.InvariantCulture);
                    return starts >= now && starts <= now.AddHours(1);
                }).ToList();
                Reply(response, 200, new { entries = due });
            } else Send(response, 404, null, null);
        } catch (Exception error) {
            Console.WriteLine(error);
            try { Send(response, 500, null, null); } catch { }
        } finally { response.Close(); }
    }

    private bool Authorized(HttpListenerRequest request) {
        var cookie = request.Cookies["tea_session"];
        string csrf;
        lock (gate) return cookie != null && sessions.TryGetValue(cookie.Value, out csrf) && csrf == request.Headers["X-CSRF-Token"];
    }

    private Dictionary<string, object> Body(HttpListenerRequest request) {
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            return json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
    }

    private List<Dictionary<string, object>> Load(string name) {
        string file = Path.Combine(data, name);
        return File.Exists(file) ? json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(file, Encoding.UTF8)) : new List<Dictionary<string, object>>();
    }

    // Written aside and swapped in, so that a reader of the file never holds up or sees half a write.
    private void Save(string name, List<Dictionary<string, object>> records) {
        string file = Path.Combine(data, name);
        File.WriteAllText(file + ".new", json.Serialize(records), new UTF8Encoding(false));
        File.Replace(file + ".new", file, null);
    }

    private void Reply(HttpListenerResponse response, int status, object body) {
        Send(response, status, Encoding.UTF8.GetBytes(json.Serialize(body)), "application/json; charset=utf-8");
    }

    private static void Send(HttpListenerResponse response, int status, byte[] body, string type) {
        response.StatusCode = status;
        if (body == null) return;
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }
}
