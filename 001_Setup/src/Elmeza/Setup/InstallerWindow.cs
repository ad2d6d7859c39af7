/*
 * Runs the installer UI in a fixed-size window that hosts WebView2 and shows pages extracted from
 * embedded resources into a temp folder. On first show, the embedded manifest is verified against
 * the embedded public key, the UI files are extracted and the browser is restricted to a single
 * page. The page drives the flow by posting small JSON messages ("ready", "browse", "primary").
 * The window answers through Publish with a full state snapshot after each change. PrimaryAsync
 * moves from choosing a folder to installing or uninstalling, then to launching or closing, and
 * busy blocks overlapping work and early closing.
 */
using System.Buffers;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Elmeza.Launcher;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Elmeza.Setup;

internal sealed class InstallerWindow : Form
{
    /// <summary>
    /// The only address navigation may reach and the only source whose web messages are accepted;
    /// its host is mapped to temporaryUi below.
    /// </summary>
    private const string Page = "https://installer.elmeza.invalid/index.html";
    private readonly bool uninstall;
    private readonly int? debugPort;
    private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    /// <summary>
    /// Unique per window; holds both the extracted UI and the WebView2 profile, so one recursive
    /// delete on close removes both.
    /// </summary>
    private readonly string temporaryUi = Path.Combine(Path.GetTempPath(), "Elmeza-SetupUi-" + Guid.NewGuid().ToString("N"));
    private InstallationBundle? bundle;
    private string? executable;
    private string? destination;
    /// <summary>
    /// True only while PrimaryAsync works; it stops new browse or primary actions and turns a close
    /// request into cancellation.
    /// </summary>
    private bool busy;
    private bool removed;

    /// <summary>
    /// Read from the embedded resource on every access and used both for manifest verification and
    /// for uninstalling.
    /// </summary>
    private string PublicKey => ReadTextResource("Elmeza.ReleasePublicKey");

    public InstallerWindow(bool uninstall, int? debugPort)
    {
        this.uninstall = uninstall;
        this.debugPort = debugPort;
        Text = uninstall ? "Remover Elmeza" : "Instalar Elmeza";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(1280, 720);
        Rectangle workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Clamps the outer size to the working area of the screen under the cursor; with a working
        // area 1366×728, the height drops to 728 and the client area loses the rest.
        Size = new Size(Math.Min(Width, workingArea.Width), Math.Min(Height, workingArea.Height));
        BackColor = Color.FromArgb(22, 33, 60);
        Controls.Add(web);
        Shown += async (_, _) => await InitializeAsync();
        FormClosing += (_, e) =>
        {
            // Closing during work only cancels the token; PrimaryAsync's finally calls Close again
            // once busy is cleared.
            if (busy) { lifetime.Cancel(); e.Cancel = true; }
        };
        FormClosed += (_, _) =>
        {
            lifetime.Cancel();
            web.Dispose();
            string full = Path.GetFullPath(temporaryUi);
            // Deletes recursively only if the path lies inside the temp folder and carries the
            // expected name prefix; an IOException leaves the folder behind and does not fail the
            // close.
            if (full.StartsWith(Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(full).StartsWith("Elmeza-SetupUi-", StringComparison.Ordinal))
            {
                try { Directory.Delete(full, true); } catch (IOException) { }
            }
        };
    }

    private static Stream Resource(string name) => typeof(InstallerWindow).Assembly.GetManifestResourceStream(name)
        ?? throw new InvalidDataException("Recurso do instalador ausente.");

    private static string ReadTextResource(string name)
    {
        using StreamReader reader = new StreamReader(Resource(name));
        return reader.ReadToEnd();
    }

    private async Task InitializeAsync()
    {
        try
        {
            using Stream manifest = Resource("Elmeza.InstallManifest");
            using MemoryStream bytes = new MemoryStream();
            await manifest.CopyToAsync(bytes);
            // The manifest is verified before any UI file is written, so a failed check closes the
            // window without extracting anything.
            bundle = InstallationBundle.Verify(bytes.ToArray(), PublicKey);
            Directory.CreateDirectory(temporaryUi);
            foreach (string resource in typeof(InstallerWindow).Assembly.GetManifestResourceNames().Where(name => name.StartsWith("InstallerUi/", StringComparison.Ordinal)))
            {
                // For example, "InstallerUi/css/site.css" becomes temporaryUi\css\site.css; a
                // single name that IsSafePath rejects aborts the whole start.
                string relative = resource["InstallerUi/".Length..];
                if (!InstallationBundle.IsSafePath(relative)) { throw new InvalidDataException("Recurso visual inválido."); }
                string target = Path.Combine(temporaryUi, relative.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using Stream source = Resource(resource);
                using FileStream output = File.Create(target);
                await source.CopyToAsync(output);
            }
            // DevTools remote debugging is bound to loopback and only turned on when debugPort has
            // a value.
            string arguments = debugPort.HasValue ? $"--remote-debugging-port={debugPort.Value} --remote-debugging-address=127.0.0.1" : "";
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                null,
                Path.Combine(temporaryUi, "profile"),
                new CoreWebView2EnvironmentOptions(arguments, null, null, false, null));
            await web.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = web.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDevToolsEnabled = debugPort.HasValue;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = debugPort.HasValue;
            core.Settings.IsStatusBarEnabled = false;
            // The page is served from the extracted folder under a virtual host, so it loads from
            // local disk.
            core.SetVirtualHostNameToFolderMapping("installer.elmeza.invalid", temporaryUi, CoreWebView2HostResourceAccessKind.Deny);
            // Every navigation except the exact Page URL is cancelled, including links within the
            // UI itself.
            core.NavigationStarting += (_, e) => e.Cancel = e.Uri != Page;
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.WebMessageReceived += async (_, e) =>
            {
                // Messages from any other source, sent while the page is elsewhere, or longer than
                // 200 characters are dropped before parsing.
                if (e.Source != Page || core.Source != Page || e.WebMessageAsJson.Length > 200) { return; }
                try
                {
                    using JsonDocument document = JsonDocument.Parse(e.WebMessageAsJson);
                    var root = document.RootElement;
                    // Expects exactly kind, version and action, such as
                    // {"kind":"elmeza.installer","version":1,"action":"primary"}; a missing key
                    // or a wrong type throws, and the catch below ignores it.
                    if (root.EnumerateObject().Count() != 3 || root.GetProperty("kind").GetString() != "elmeza.installer" || root.GetProperty("version").GetInt32() != 1) { return; }
                    string? action = root.GetProperty("action").GetString();
                    // "browse" is accepted only after a destination has been proposed and before
                    // anything is installed.
                    if (action == "ready") { Publish(destination is null ? "ready" : "destination"); }
                    else if (action == "browse" && !busy && destination is not null && executable is null) { SelectDestination(); }
                    else if (action == "primary" && !busy) { await PrimaryAsync(); }
                }
                catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { }
            };
            core.Navigate(Page);
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Instalador Elmeza", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    /// <summary>
    /// Sends the whole state each time, so the page never relies on earlier messages; total is the
    /// sum of Bytes over the manifest's files and pairs with completed for progress.
    /// </summary>
    private void Publish(string phase, string? detail = null, long? completed = null)
    {
        // Skipped before WebView2 is ready and after closing starts, because CoreWebView2 may be
        // null or disposed.
        if (web.CoreWebView2 is null || lifetime.IsCancellationRequested) { return; }
        web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            kind = "elmeza.installer.state",
            version = 1,
            phase,
            uninstall,
            removed,
            installed = executable is not null,
            releaseVersion = bundle?.Payload.Version,
            detail,
            completed,
            destination,
            total = bundle?.Payload.Files.Sum(file => file.Bytes)
        }));
    }

    private void SelectDestination()
    {
        using FolderBrowserDialog dialog = new FolderBrowserDialog
        {
            Description = "Escolha o disco ou a pasta onde o instalador criará a pasta Elmeza.",
            SelectedPath = Path.GetDirectoryName(destination) ?? "",
            ShowNewFolderButton = true
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            string selected = Path.TrimEndingDirectorySeparator(dialog.SelectedPath);
            // "D:\Games" becomes "D:\Games\Elmeza", while a folder already named Elmeza in any
            // case is kept as it is.
            destination = string.Equals(Path.GetFileName(selected), "Elmeza", StringComparison.OrdinalIgnoreCase)
                ? selected
                : Path.Combine(selected, "Elmeza");
        }
        // Publishes even when the dialog is cancelled, so the page leaves any waiting state.
        Publish("destination");
    }

    private async Task PrimaryAsync()
    {
        // Each press advances one step: removed closes, installed launches the program and closes,
        // and otherwise the work runs. A launch that fails, as when elevation is declined or the
        // file is gone, keeps the window open and shows the reason.
        if (removed) { Close(); return; }
        if (executable is not null)
        {
            try { Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(executable) }); }
            catch (Win32Exception exception) { Publish("error", exception.Message); return; }
            Close();
            return;
        }
        busy = true;
        try
        {
            string? registered = uninstall ? null : WindowsInstallation.RegisteredRoot();
            // The first press in install mode only proposes the registered root or the default
            // root and returns, so the user can confirm or browse before a second press installs.
            if (!uninstall && destination is null)
            {
                destination = registered ?? WindowsInstallation.DefaultRoot;
                Publish("destination");
                return;
            }
            Publish("working");
            if (uninstall)
            {
                await WindowsInstallation.UninstallAsync(PublicKey);
                removed = true;
            }
            else
            {
                using Stream payload = Resource("Elmeza.InstallBundle");
                // The returned path is stored, so the next primary press launches it; Progress
                // created on the UI thread delivers byte counts back through Publish.
                executable = await WindowsInstallation.InstallAsync(
                    bundle!,
                    payload,
                    Environment.ProcessPath!,
                    destination!,
                    new Progress<long>(value => Publish("working", null, value)),
                    lifetime.Token);
            }
            Publish("complete");
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or OperationCanceledException)
        {
            // Only these exception types become an error phase; any other type propagates out of
            // the message handler.
            Publish("error", exception.Message);
        }
        finally
        {
            busy = false;
            // Completes a close that FormClosing refused while busy was set.
            if (lifetime.IsCancellationRequested) { Close(); }
        }
    }
}
