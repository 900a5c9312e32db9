// Stand-in for Microsoft Edge WebView2, a Windows-only browser runtime: only the members the client calls.
// It runs no script: Navigate fetches the page over HTTP with its own cookie jar, shows the page's text, and raises
// WebMessageReceived with the argument of each chrome.webview.postMessage(...) in the page, as its script would on load.
// The input line at the bottom lets a person act as the page: a line starting with { is posted as a web message,
// any other line is a request to open that URL in a new window.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        private readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly TextBox input = new TextBox { Dock = DockStyle.Fill };
        private readonly Button send = new Button { Text = "发送", Dock = DockStyle.Right, Width = 80 };
        public CoreWebView2 CoreWebView2 { get; private set; }
        public WebView2() {
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 26 };
            bar.Controls.Add(input); bar.Controls.Add(send);
            Controls.Add(page); Controls.Add(bar);
            send.Click += delegate {
                string line = input.Text.Trim();
                input.Text = "";
                if (CoreWebView2 != null && line.Length > 0) CoreWebView2.FromPage(line);
            };
            input.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Enter) send.PerformClick(); };
        }
        /// <summary>
        /// Returns a finished task at once and ignores the environment, whereas WebView2 starts its
        /// browser process asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
        public void Reload() { CoreWebView2.Navigate(CoreWebView2.Source); }
        internal void Display(string text, bool replace) {
            if (replace) page.Text = text; else page.AppendText(Environment.NewLine + text);
        }
    }
}

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2Environment {
        /// <summary>
        /// Only creates the user data folder and ignores browserExecutableFolder, so it never fails
        /// for a missing runtime as WebView2 does.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings {
        /// <summary>
        /// Stored but never read here, whereas WebView2 uses it to allow or block the developer
        /// tools.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2Cookie {
        public string Name { get; internal set; }
        public string Value { get; internal set; }
        public string Path { get; internal set; }
    }

    public class CoreWebView2CookieManager {
        internal readonly CookieContainer Jar = new CookieContainer();
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) {
            var list = new List<CoreWebView2Cookie>();
            foreach (Cookie cookie in Jar.GetCookies(new Uri(uri))) list.Add(new CoreWebView2Cookie { Name = cookie.Name, Value = cookie.Value, Path = cookie.Path });
            return Task.FromResult(list);
        }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2 {
        private readonly WinForms.WebView2 view;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
        public string Source { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        internal CoreWebView2(WinForms.WebView2 view) { this.view = view; }

        public void Navigate(string uri) {
            Source = uri;
            Task.Run(delegate {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.CookieContainer = CookieManager.Jar;
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
            }).ContinueWith(loaded => view.BeginInvoke((Action)delegate {
                if (loaded.IsFaulted) { view.Display(uri + Environment.NewLine + loaded.Exception.GetBaseException().Message, true); return; }
                string html = loaded.Result;
                string text = Regex.Replace(Regex.Replace(html, "<script[\\s\\S]*?</script>", ""), "(\\s*<[^>]+>\\s*)+", Environment.NewLine);
                view.Display(uri + Environment.NewLine + WebUtility.HtmlDecode(text).Trim(), true);
                foreach (Match call in Regex.Matches(html, "chrome\\.webview\\.postMessage\\((.*?)\\);"))
                    FromPage(call.Groups[1].Value);
            }));
        }

        /// <summary>
        /// Only appends the message, marked with ←, to the page text, whereas WebView2 delivers it
        /// to the page's script as a message event.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) {
            view.Display("← " + webMessageAsJson, false);
        }

        internal void FromPage(string line) {
            if (line.StartsWith("{"))
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = line });
            else
                NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = line });
        }
    }
}
