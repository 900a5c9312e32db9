/*
 * Entry point. It restricts web requests to TLS 1.2, then runs TeaWindow on an STA thread.
 */
using System; using System.Net; using System.Windows.Forms;
internal static class TeaClient {
    [STAThread]
    static void Main() {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TeaWindow());
    }
}
