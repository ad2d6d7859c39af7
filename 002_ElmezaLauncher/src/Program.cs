/*
 * Release builds, the distributable edition, refuse any command-line arguments and use the remote
 * origin (ELMEZA_RELEASE_ORIGIN, when set, replaces it); Debug builds, the development edition,
 * read them with PilotOptions.Parse and so run local pilot mode. Startup then checks that the
 * package holds two embedded resources: the approved public key and a JSON build identity whose
 * sequence must be at least 1. It then holds a per-profile mutex so only one copy can run for
 * each profile, and opens the start window. Any failure along the way is shown in an error box
 * instead of letting the process crash.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Elmeza.Launcher;
internal static class ProductionConfiguration {
    internal static long ReadLauncherSequence() {
        using Stream manifest = typeof(ProductionConfiguration).Assembly.GetManifestResourceStream("Elmeza.LauncherBuildInfo") ?? throw new InvalidOperationException("Identidade da versão do launcher ausente.");
        using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(manifest);
        // GetProperty throws if "sequence" is absent, and GetInt64 throws if the value is not an
        // integer that fits a long; both errors reach the catch in Main.
        long sequence = document.RootElement.GetProperty("sequence").GetInt64();
        // Zero and negative values are rejected, so a returned sequence is always at least 1.
        if (sequence < 1) throw new InvalidDataException("Identidade da versão do launcher inválida.");
        return sequence;
    }
    internal static string ReadTrustedPublicKey() {
        using Stream key = typeof(ProductionConfiguration).Assembly.GetManifestResourceStream("Elmeza.ReleasePublicKey") ?? throw new InvalidOperationException("Este pacote não contém a chave pública aprovada da distribuição.");
        using StreamReader reader = new(key);
        // The key is returned as raw text and is not parsed here.
        return reader.ReadToEnd();
    }
    internal static readonly Uri Origin = new(Environment.GetEnvironmentVariable("ELMEZA_RELEASE_ORIGIN") ?? "https://play.gameorigin.example");
}
internal static class Program {
    [STAThread]
    private static void Main(string[] args) {
        ApplicationConfiguration.Initialize();
        try {
#if DEBUG
            PilotOptions options = PilotOptions.Parse(args);
#else
            if (args.Length != 0) throw new ArgumentException("A edição distribuível não aceita opções de desenvolvimento.");
            PilotOptions options = new("windows", null, null, ProductionConfiguration.Origin);
#endif
            // The results are discarded because these calls only prove the resources exist and are
            // readable; a missing or malformed one throws before any window opens.
            _ = ProductionConfiguration.ReadTrustedPublicKey();
            _ = ProductionConfiguration.ReadLauncherSequence();
            using Mutex instance = new(true, @"Local\Elmeza.LauncherPilot." + options.Profile, out var createdNew);
            if (!createdNew) throw new InvalidOperationException("Este perfil piloto já está aberto.");
            Application.Run(new StartupWindow(options));
        }
        catch (Exception error) {
            MessageBox.Show(error.Message, "Elmeza — piloto Windows", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
