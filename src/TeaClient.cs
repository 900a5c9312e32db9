using System; using System.Collections.Generic; using System.Collections.Specialized; using System.Diagnostics; using System.Drawing; using System.IO; using System.IO.Compression; using System.Media; using System.Net; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using System.Web; using System.Web.Script.Serialization; using System.Windows.Forms; using System.Speech.Synthesis; using Microsoft.Web.WebView2.Core; using Microsoft.Web.WebView2.WinForms;
internal static class TeaClient {
    [STAThread]
    static void Main() {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TeaWindow());
    }
}
