/*
 * Reads the launcher's flag/value arguments and derives the origin the panel is served from and
 * the folder its data lives in.
 */
using System.Text.RegularExpressions;

namespace Elmeza.Launcher;

public sealed record PilotOptions(
    string Profile, string? ImportGame, int? DebugPort, Uri? RemoteOrigin = null)
{
    public static readonly Uri Origin = new("http://localhost:3002");
    public Uri PanelOrigin => RemoteOrigin ?? Origin;
    /// <summary>
    /// Only pilot mode, with no remote origin, gets a separate folder for each profile.
    /// </summary>
    public string DataDirectory => RemoteOrigin is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Elmeza", "LauncherPilot", Profile)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Elmeza", "Launcher");

    public static bool IsPanelOrigin(Uri uri) => IsSameOrigin(uri, Origin);
    public bool AllowsOrigin(Uri uri) => IsSameOrigin(uri, PanelOrigin);
    /// <summary>
    /// Matches scheme, host and port only, ignoring the path, and refuses any URI that carries user
    /// info.
    /// </summary>
    public static bool IsSameOrigin(Uri uri, Uri expected) =>
        uri.Scheme == expected.Scheme && uri.Host == expected.Host && uri.Port == expected.Port &&
        string.IsNullOrEmpty(uri.UserInfo);

    public static PilotOptions Parse(string[] args)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        // Arguments are read as pairs: an odd count, an unknown flag or a repeated flag throws,
        // e.g. ["--profile", "a", "--debug-port"].
        for (int i = 0; i < args.Length; i += 2)
            if (i + 1 >= args.Length || args[i] is not ("--profile" or "--import-game" or "--debug-port") ||
                !values.TryAdd(args[i], args[i + 1]))
                throw new ArgumentException(
                    "Opções: --profile ID [--import-game PASTA] [--debug-port PORTA].");
        string profile = values.GetValueOrDefault("--profile", "development");
        if (!Regex.IsMatch(profile, "^[a-zA-Z0-9_-]{1,40}$"))
            throw new ArgumentException("Perfil piloto inválido.");
        int? port = null;
        if (values.TryGetValue("--debug-port", out string? raw))
        {
            // Only ports from 1024 to 65535 are accepted.
            if (!int.TryParse(raw, out int value) ||
                value is < 1024 or > 65535)
                throw new ArgumentException("Porta de diagnóstico inválida.");
            port = value;
        }
        // RemoteOrigin is never set by Parse, so parsed options always use the local origin.
        return new(profile, values.GetValueOrDefault("--import-game"), port, null);
    }
}
