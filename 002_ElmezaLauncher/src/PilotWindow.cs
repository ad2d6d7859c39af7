/*
 * Hosts the game panel in a locked-down WebView2, like the startup window, and serves the game's
 * files from the verified local store. Requests for /game/* and /assets/* on the panel origin are
 * answered from the store; with a release session, a file not yet downloaded is brought first.
 * Navigation stays on the panel origin, and under the accounts path only on its return paths.
 * Panel messages open the wallet approval page in the default browser, move between the account
 * pages inside the window, or change the window display and save it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Elmeza.Launcher;

internal sealed class PilotWindow : Form
{
    private readonly PilotOptions options;
    private readonly PilotAssetStore store;
    private readonly CoreWebView2Environment environment;
    private readonly ReleaseSession? release;
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Cancelled when the form closes, so downloads for pending requests stop with it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly WindowDisplayPreferencesStore preferences;
    private WindowDisplayPreferences display = WindowDisplayPreferences.Default;

    public PilotWindow(PilotOptions options, PilotAssetStore store, CoreWebView2Environment environment, ReleaseSession? release)
    {
        this.options = options;
        this.store = store;
        this.environment = environment;
        this.release = release;
        preferences = new WindowDisplayPreferencesStore(options.DataDirectory);
        Text = "Elmeza";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new Size(display.Width, display.Height);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.FromArgb(22, 33, 60);
        Controls.Add(web);
        FormClosed += (_, _) =>
        {
            lifetime.Cancel();
            web.Dispose();
        };
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await web.EnsureCoreWebView2Async(environment);
        cancellationToken.ThrowIfCancellationRequested();
        CoreWebView2 core = web.CoreWebView2;
        StartupWindow.LockDown(core, options);
        core.NavigationStarting += (_, e) => e.Cancel = !IsAllowedNavigation(e.Uri);
        core.AddWebResourceRequestedFilter(new Uri(options.PanelOrigin, "/game/*").AbsoluteUri, CoreWebView2WebResourceContext.All);
        core.AddWebResourceRequestedFilter(new Uri(options.PanelOrigin, "/assets/*").AbsoluteUri, CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += async (_, e) => await AnswerAsync(e);
        core.WebMessageReceived += (_, e) => Receive(e.Source, e.WebMessageAsJson);
        core.Navigate(options.PanelOrigin.AbsoluteUri);
    }

    /// <summary>
    /// Only the panel origin is reachable, and under the accounts path only the paths the account
    /// pages return to.
    /// </summary>
    private bool IsAllowedNavigation(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out Uri? uri) && options.AllowsOrigin(uri) &&
        (!uri.AbsolutePath.StartsWith(AccountGroupProtocol.CentralPath, StringComparison.Ordinal) ||
         AccountGroupProtocol.IsReturnPath(uri.AbsolutePath));

    /// <summary>
    /// Answers from the store: 404 when it has no such file, 200 with the decoded body otherwise,
    /// and 500 when the file cannot be brought or fails its check.
    /// </summary>
    private async Task AnswerAsync(CoreWebView2WebResourceRequestedEventArgs e)
    {
        CoreWebView2Deferral deferral = e.GetDeferral();
        try
        {
            Uri uri = new(e.Request.Uri);
            PilotAsset? asset = store.Find(uri);
            if (asset is null)
            {
                e.Response = environment.CreateWebResourceResponse(null, 404, "Not Found", "");
                return;
            }
            if (release is not null)
                await release.EnsureAsync(uri, lifetime.Token);
            // Hashing and decoding run off the UI thread.
            Stream body = await Task.Run(() => store.OpenResponseBody(asset), lifetime.Token);
            e.Response = environment.CreateWebResourceResponse(body, 200, "OK", "Content-Type: " + ContentType(asset.Url));
        }
        catch (Exception)
        {
            if (!lifetime.IsCancellationRequested)
                e.Response = environment.CreateWebResourceResponse(null, 500, "Internal Server Error", "");
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// The type follows the extension with ".br" left off, since the body is served decoded.
    /// </summary>
    private static string ContentType(string url) =>
        Path.GetExtension(url.EndsWith(".br", StringComparison.Ordinal) ? url[..^3] : url) switch
        {
            ".js" => "text/javascript",
            ".json" or ".gltf" => "application/json",
            ".wasm" => "application/wasm",
            ".webp" => "image/webp",
            ".ogg" => "audio/ogg",
            ".mp3" => "audio/mpeg",
            ".mp4" => "video/mp4",
            ".wav" => "audio/wav",
            ".glb" => "model/gltf-binary",
            _ => "application/octet-stream"
        };

    private void Receive(string source, string json)
    {
        if (WalletBrowserProtocol.TryRead(source, json, options.PanelOrigin, out Guid wallet))
        {
            try
            {
                Process.Start(new ProcessStartInfo(WalletBrowserProtocol.ApprovalPage(wallet, options.RemoteOrigin is null).AbsoluteUri)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // Without a default browser the request is dropped; the panel may ask again.
            }
        }
        else if (AccountGroupProtocol.TryRead(source, json, options.PanelOrigin, out string action, out Guid id))
        {
            string path = action switch
            {
                "confirm" => AccountGroupProtocol.ConfirmationPath(id),
                "play" => AccountGroupProtocol.PlayPath(id),
                "close" => "/",
                _ => AccountGroupProtocol.CentralPath
            };
            web.CoreWebView2.Navigate(new Uri(options.PanelOrigin, path).AbsoluteUri);
        }
        else if (WindowDisplayProtocol.TryRead(source, json, options.PanelOrigin, out WindowDisplayCommand command))
            Apply(command);
    }

    /// <summary>
    /// A resolution sets the client size, applied at once in windowed mode; fullscreen is
    /// borderless and maximised, and windowed returns to the chosen size. Each change is saved.
    /// </summary>
    private void Apply(WindowDisplayCommand command)
    {
        display = command.Action switch
        {
            "fullscreen" => display with { Fullscreen = true },
            "windowed" => display with { Fullscreen = false },
            _ => display with { Width = command.Resolution!.Width, Height = command.Resolution.Height }
        };
        if (display.Fullscreen)
        {
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            ClientSize = new Size(display.Width, display.Height);
        }
        preferences.TrySave(display);
    }
}
