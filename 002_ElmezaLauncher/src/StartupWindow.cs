/*
 * Hosts the startup page in a locked-down WebView2 and drives the preparation flow from the
 * commands that page posts. Page messages arrive through WebMessageReceived, and the first "ready"
 * starts the news load and PrepareAsync. PrepareAsync either opens and verifies local content or
 * prepares a signed remote release, fills store, and may flag a launcher update. PlayAsync then
 * needs store and environment to open the game window, and UpdateLauncherAsync needs a release
 * that asks for an update. State goes back to the page as JSON through Publish and PublishEvents,
 * which cache the last message, and the busy flag keeps preparation, play and update from
 * overlapping.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Elmeza.Launcher;

internal sealed class StartupWindow : Form
{
    private readonly PilotOptions options;
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Cancelled when the form closes; every async step checks it after awaiting so nothing touches
    /// the window once cleanup has begun.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private CoreWebView2Environment? environment;
    private PilotAssetStore? store;
    /// <summary>
    /// Kept after preparation so the game window and launcher updates use the same session; each
    /// remote preparation replaces it.
    /// </summary>
    private ReleaseSession? release;
    private PilotWindow? game;
    /// <summary>
    /// Set while a prepare, play or update runs; each entry point returns early when it is set, and
    /// retry is ignored.
    /// </summary>
    private bool busy;
    /// <summary>
    /// False until the page first reports ready; later ready messages, as after a page reload, only
    /// replay the cached state and events.
    /// </summary>
    private bool uiReady;
    /// <summary>
    /// Last state and events JSON sent, replayed when the page reports ready again.
    /// </summary>
    private string? lastState;
    private string? lastEvents;
    /// <summary>
    /// Stops overlapping news loads, for example a refresh command while the first load is still
    /// pending.
    /// </summary>
    private bool loadingEvents;

    public StartupWindow(PilotOptions options)
    {
        this.options = options;
        Text = "Elmeza";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new Size(1280, 720);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.FromArgb(22, 33, 60);
        Controls.Add(web);
        Shown += async (_, _) => await InitializeAsync();
        // Cancels first so pending awaits see the cancellation before the game window, release
        // session and browser are disposed.
        FormClosed += (_, _) =>
        {
            lifetime.Cancel();
            game?.Dispose();
            release?.Dispose();
            web.Dispose();
        };
    }

    private async Task InitializeAsync()
    {
        try
        {
            // Remote debugging is bound to the loopback address and turned on only when a debug
            // port is configured; DevTools and browser accelerator keys follow the same switch
            // below.
            string arguments = options.DebugPort.HasValue
                ? $"--remote-debugging-port={options.DebugPort.Value} --remote-debugging-address=127.0.0.1"
                : "";
            environment = await CoreWebView2Environment.CreateAsync(
                null,
                Path.Combine(options.DataDirectory, "webview"),
                new CoreWebView2EnvironmentOptions(arguments));
            if (lifetime.IsCancellationRequested)
                return;
            await web.EnsureCoreWebView2Async(environment);
            if (lifetime.IsCancellationRequested)
                return;
            CoreWebView2 core = web.CoreWebView2;
            LockDown(core, options);
            // Serves the bundled StartupUi folder under a virtual host name; Deny keeps pages from
            // other origins from loading those files.
            core.SetVirtualHostNameToFolderMapping(
                "launcher.elmeza.invalid",
                Path.Combine(AppContext.BaseDirectory, "StartupUi"),
                CoreWebView2HostResourceAccessKind.Deny);
            // Any navigation other than to the bundled index page is cancelled, so the page cannot
            // leave the launcher's content.
            core.NavigationStarting += (_, e) =>
                e.Cancel = e.Uri != StartupProtocol.Page;
            core.WebMessageReceived += async (_, e) =>
            {
                // A message is handled only while the index page is loaded and
                // StartupProtocol.TryRead accepts its source and JSON; anything else is dropped
                // without a reply.
                if (core.Source != StartupProtocol.Page ||
                    !StartupProtocol.TryRead(e.Source, e.WebMessageAsJson, out string command))
                    return;
                if (command == "ready")
                {
                    if (uiReady)
                    {
                        if (lastState is not null)
                            core.PostWebMessageAsJson(lastState);
                        if (lastEvents is not null)
                            core.PostWebMessageAsJson(lastEvents);
                        return;
                    }
                    uiReady = true;
                    // News loads without being awaited so preparation starts at once;
                    // LoadEventsAsync catches its own failures.
                    _ = LoadEventsAsync();
                    await PrepareAsync();
                }
                else if (command == "play")
                    await PlayAsync();
                else if (command == "update")
                    await UpdateLauncherAsync();
                else if (command == "events-refresh")
                    await LoadEventsAsync();
                else if (StartupEvents.TryEventPath(command, out string path))
                {
                    try
                    {
                        // A command naming a news event is resolved against the local or official
                        // origin and opened in the default browser; a failure marks the news feed
                        // as errored.
                        Uri origin = StartupEvents.Origin(options.RemoteOrigin is null);
                        Process.Start(new ProcessStartInfo(new Uri(origin, path).AbsoluteUri)
                        {
                            UseShellExecute = true
                        });
                    }
                    catch (Exception)
                    {
                        PublishEvents("error", null);
                    }
                }
                else if (command == "retry" && !busy)
                {
                    // Retry repeats preparation when no verified store exists, as after an error
                    // or an update prompt, and otherwise retries opening the game.
                    if (store is null)
                        await PrepareAsync();
                    else
                        await PlayAsync();
                }
            };
            core.Navigate(StartupProtocol.Page);
        }
        catch (Exception)
        {
            // A close during setup also lands here and needs no message box.
            if (lifetime.IsCancellationRequested)
                return;
            MessageBox.Show(this, "Não foi possível iniciar a janela de preparação. Verifique a instalação do WebView2.", "Elmeza", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    /// <summary>
    /// Shared with the game window. Host objects are off, which leaves web messages as the only
    /// channel between the page and the launcher; new windows, downloads and permission requests
    /// are refused.
    /// </summary>
    internal static void LockDown(CoreWebView2 core, PilotOptions options)
    {
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.IsWebMessageEnabled = true;
        core.Settings.AreDevToolsEnabled = options.DebugPort.HasValue;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = options.DebugPort.HasValue;
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.DownloadStarting += (_, e) => e.Cancel = true;
        core.PermissionRequested += (_, e) =>
            e.State = CoreWebView2PermissionState.Deny;
    }

    /// <summary>
    /// Posts the startup state and caches it for replay; verified and total are nullable, so phases
    /// without progress send nulls, and localPilot tells the page which mode is running.
    /// </summary>
    private void Publish(string phase, string title, string detail, long? verified = null, long? total = null)
    {
        if (lifetime.IsCancellationRequested || web.CoreWebView2 is null)
            return;
        lastState = JsonSerializer.Serialize(new
        {
            kind = "elmeza.startup.state",
            version = 1,
            phase,
            title,
            detail,
            verified,
            total,
            localPilot = options.RemoteOrigin is null
        });
        web.CoreWebView2.PostWebMessageAsJson(lastState);
    }

    private void PublishEvents(string status, StartupEventFeed? feed)
    {
        if (lifetime.IsCancellationRequested || web.CoreWebView2 is null)
            return;
        // Web options serialize the feed with camelCase property names.
        lastEvents = JsonSerializer.Serialize(new
        {
            kind = "elmeza.startup.events",
            version = 1,
            status,
            feed
        }, JsonSerializerOptions.Web);
        web.CoreWebView2.PostWebMessageAsJson(lastEvents);
    }

    private async Task LoadEventsAsync()
    {
        if (loadingEvents || lifetime.IsCancellationRequested)
            return;
        loadingEvents = true;
        PublishEvents("loading", null);
        // A load cancelled by closing ends silently, any other failure reports error status, and
        // the flag is cleared in every case so a later refresh can run.
        try
        {
            PublishEvents("ready", await StartupEvents.LoadAsync(options.RemoteOrigin is null, lifetime.Token));
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            PublishEvents("error", null);
        }
        finally
        {
            loadingEvents = false;
        }
    }

    private async Task PrepareAsync()
    {
        if (busy || lifetime.IsCancellationRequested)
            return;
        busy = true;
        // Clearing store blocks PlayAsync while preparing and makes retry choose preparation if
        // this run fails.
        store = null;
        Publish("preparing", "Preparando os arquivos", "Reutilizando o conteúdo disponível neste computador.");
        try
        {
            if (options.RemoteOrigin is not null)
            {
                // Each remote preparation starts from a fresh session and disposes the previous
                // one.
                release?.Dispose();
                release = null;
                Publish("preparing", "Consultando a distribuição", "Verificando a versão oficial de Elmeza.");
                // Progress is created on the UI thread, so its reports run Publish there; Reused
                // selects the verifying title and otherwise the downloading title.
                var progress = new Progress<AssetTransferProgress>(p => Publish(
                    "verifying",
                    p.Reused ? "Verificando os arquivos" : "Baixando os arquivos",
                    "Preparando o conteúdo essencial. Os demais arquivos serão preparados durante o jogo.",
                    p.Received,
                    p.Total));
                release = await ReleaseSession.PrepareAsync(
                    Path.Combine(options.DataDirectory, "content"),
                    options.RemoteOrigin,
                    ProductionConfiguration.ReadTrustedPublicKey(),
                    progress,
                    lifetime.Token,
                    ProductionConfiguration.ReadLauncherSequence());
                // When an update is required, store stays null so play is blocked, while release
                // stays set for UpdateLauncherAsync.
                if (release.NeedsLauncherUpdate)
                {
                    Publish("update", "Uma nova versão está disponível", "Atualize o launcher para continuar. Seus arquivos de jogo serão preservados.");
                    return;
                }
                store = release.Store;
                // Verified and total of 1 and 1 show a full progress bar once the essential
                // content is ready.
                Publish("ready", "Pronto para jogar", "Conteúdo essencial autenticado e disponível neste computador.", 1, 1);
                return;
            }
            var verify = new Progress<PilotVerificationProgress>(p => Publish(
                "verifying",
                "Verificando os arquivos",
                $"{p.FilesVerified} de {p.TotalFiles} arquivos conferidos",
                p.BytesVerified,
                p.TotalBytes));
            // Import or open and the verification run off the UI thread; the verify progress
            // object still reports on the UI thread it was created on.
            PilotAssetStore opened = await Task.Run(async () =>
            {
                string content = Path.Combine(options.DataDirectory, "content");
                // With an import source, the game is imported into the content folder first;
                // otherwise the existing content folder is opened.
                PilotAssetStore assets = options.ImportGame is not null
                    ? await PilotAssetStore.ImportAsync(options.ImportGame, content, lifetime.Token)
                    : PilotAssetStore.Open(content);
                await assets.VerifyAsync(verify, lifetime.Token);
                return assets;
            }, lifetime.Token);
            if (lifetime.IsCancellationRequested)
                return;
            store = opened;
            // Both counts are the total asset size, giving a full bar: assets of 300 and 700 bytes
            // send 1000 of 1000.
            Publish("ready", "Pronto para jogar", "Arquivos locais verificados. Sua jornada pode continuar.",
                store.Assets.Sum(a => a.Bytes), store.Assets.Sum(a => a.Bytes));
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            if (lifetime.IsCancellationRequested)
                return;
            // The error text depends on the mode, pointing to local content in local mode and to
            // the connection and official distribution otherwise.
            if (options.RemoteOrigin is null)
                Publish("error", "Precisamos conferir seus arquivos", "O conteúdo local está ausente, incompleto ou corrompido. Confira a origem dos arquivos do piloto e tente novamente.");
            else
                Publish("error", "Não foi possível preparar Elmeza", "Confira a conexão e tente novamente. A preparação só termina com arquivos da distribuição oficial verificados.");
        }
        finally
        {
            busy = false;
        }
    }

    private async Task PlayAsync()
    {
        // Requires a prepared store and browser environment, and refuses to open a second game
        // window.
        if (busy || store is null || environment is null || lifetime.IsCancellationRequested || game is not null)
            return;
        busy = true;
        Publish("launching", "Abrindo Elmeza", "Preparando a entrada no jogo. Aguarde um instante.");
        // Assigned before initialization; on failure the window is disposed and game cleared so a
        // retry can create a new one.
        var candidate = new PilotWindow(options, store, environment, release);
        game = candidate;
        try
        {
            await candidate.InitializeAsync(lifetime.Token);
            if (lifetime.IsCancellationRequested)
                return;
            // Closing the game closes this form too, whose FormClosed handler cancels lifetime and
            // disposes the game window and release.
            candidate.FormClosed += (_, _) => Close();
            candidate.Show();
            // The startup form is only hidden, because closing it would run that cleanup while the
            // game is still open.
            Hide();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            if (lifetime.IsCancellationRequested)
                return;
            candidate.Dispose();
            game = null;
            Publish("error", "Não foi possível abrir o jogo", "Confira a conexão e tente novamente. Seus arquivos locais continuam disponíveis.");
        }
        finally
        {
            busy = false;
        }
    }

    private async Task UpdateLauncherAsync()
    {
        // Runs only when the prepared release reported a required launcher update; a null release
        // also returns here.
        if (busy || release?.NeedsLauncherUpdate != true || lifetime.IsCancellationRequested)
            return;
        busy = true;
        Publish("preparing", "Preparando a atualização", "Baixando o instalador autenticado de Elmeza.");
        try
        {
            var progress = new Progress<AssetTransferProgress>(p => Publish(
                "verifying",
                "Preparando a atualização",
                "A instalação começará depois de verificar o arquivo completo.",
                p.Received,
                p.Total));
            // The downloaded installer is checked again before it starts: its length and lowercase
            // hex SHA-256 must equal the catalog's launcher entry, or the error path shows the
            // update prompt again.
            string executable = await release.PrepareLauncherUpdateAsync(progress, lifetime.Token);
            LauncherUpdate expected = release.Catalog.Payload.Launcher;
            // The stream stays open until the method returns, so FileShare.Read allows other
            // readers but no writers during the check and the launch.
            using FileStream verified = new(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (verified.Length != expected.Bytes ||
                Convert.ToHexStringLower(await SHA256.HashDataAsync(verified, lifetime.Token)) != expected.Sha256)
                throw new InvalidDataException("O instalador da atualização precisa de reparo.");
            Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
            // Closing after the installer starts lets the form's cleanup cancel and dispose
            // everything.
            Close();
        }
        catch (Exception)
        {
            if (lifetime.IsCancellationRequested)
                return;
            Publish("update", "Não foi possível iniciar a atualização", "Confira a conexão e tente novamente. A versão instalada foi preservada.");
        }
        finally
        {
            busy = false;
        }
    }
}
