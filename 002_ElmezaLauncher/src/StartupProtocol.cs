/*
 * Recognises the commands the bundled startup page posts. A message counts only when it comes from
 * the index page itself, is at most 256 characters, and is an object with exactly kind, version
 * and command, such as {"kind":"elmeza.startup","version":1,"command":"play"}.
 */
using System.Text.Json;

namespace Elmeza.Launcher;

public static class StartupProtocol
{
    public const string Page = "https://launcher.elmeza.invalid/index.html";

    /// <summary>
    /// command is one of ready, play, update, retry, events-refresh, or event:&lt;slug&gt; with a
    /// slug that StartupEvents accepts; on every false return it is empty.
    /// </summary>
    public static bool TryRead(string source, string json, out string command)
    {
        command = "";
        if (source != Page || json.Length > 256)
            return false;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 3 ||
                !root.TryGetProperty("kind", out JsonElement kind) || kind.ValueKind != JsonValueKind.String ||
                kind.GetString() != "elmeza.startup" ||
                !root.TryGetProperty("version", out JsonElement version) || version.ValueKind != JsonValueKind.Number ||
                !version.TryGetInt32(out int number) || number != 1 ||
                !root.TryGetProperty("command", out JsonElement value) || value.ValueKind != JsonValueKind.String)
                return false;
            string text = value.GetString()!;
            if (text is not ("ready" or "play" or "update" or "retry" or "events-refresh") &&
                !StartupEvents.TryEventPath(text, out _))
                return false;
            command = text;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
