/*
 * Entry point that accepts no argument, "--uninstall" or "--uninstall-worker", and rejects any
 * other argument list. "--uninstall" copies the running executable to a uniquely named temp file,
 * starts that copy with "--uninstall-worker" and exits, so the removal window runs from the temp
 * folder instead of the original path. Otherwise it checks for the WebView2 runtime and opens
 * InstallerWindow, in uninstall mode only for "--uninstall-worker". Any exception ends up in an
 * error box.
 */
using Elmeza.Launcher;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.IO;

namespace Elmeza.Setup;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            int? debugPort = null;
            if (args.Length > 1
                || (args.Length == 1
                    && args[0] is not ("--uninstall" or "--uninstall-worker")))
            {
                throw new ArgumentException("Opção de instalação inválida.");
            }
            if (args is ["--uninstall"])
            {
                string worker = Path.Combine(Path.GetTempPath(), "Elmeza-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Environment.ProcessPath!, worker);
                Process.Start(new ProcessStartInfo(worker, "--uninstall-worker") { UseShellExecute = true });
                return;
            }
            // GetAvailableBrowserVersionString throws WebView2RuntimeNotFoundException when no
            // runtime is present; the user is offered the download page and the program exits
            // either way.
            try { CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); }
            catch (WebView2RuntimeNotFoundException)
            {
                if (MessageBox.Show(
                        "Elmeza precisa do Microsoft Edge WebView2 Runtime. Deseja abrir o download oficial da Microsoft? Depois de instalar, abra este instalador novamente.",
                        "Elmeza",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true });
                }
                return;
            }
            Application.Run(new InstallerWindow(args.Length == 1 && args[0] == "--uninstall-worker", debugPort));
        }
        catch (Exception exception) { MessageBox.Show(exception.Message, "Elmeza — instalação", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
