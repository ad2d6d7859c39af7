/*
 * Recognizes wallet-open requests posted from the wallet panel's origin and builds the approval
 * page address for a request id.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace Elmeza.Launcher;

public static class WalletBrowserProtocol
{
    internal const string OpenKind = "elmeza.wallet.open";

    public static bool TryRead(string source, string json, Uri panelOrigin, out Guid id) =>
        TryReadKind(source, json, panelOrigin, OpenKind, out id);

    internal static bool TryReadKind(
        string source,
        string json,
        Uri panelOrigin,
        string expectedKind,
        out Guid id)
    {
        // On every false return id is Guid.Empty, since the id check comes last and a failed parse
        // also yields an empty value.
        id = Guid.Empty;
        // Messages over 256 characters are refused before parsing, and the source must parse as an
        // absolute URI with the same origin as panelOrigin.
        if (!IsFromPanel(source, json, panelOrigin))
            return false;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            // Exactly three members plus the three required names means no extra or repeated
            // members; version must be the integer 1 and id a hyphenated, non-empty GUID.
            return root.ValueKind == JsonValueKind.Object &&
                root.EnumerateObject().Count() == 3 &&
                root.TryGetProperty("kind", out JsonElement kind) &&
                kind.ValueKind == JsonValueKind.String && kind.GetString() == expectedKind &&
                root.TryGetProperty("version", out JsonElement version) &&
                version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out int number) &&
                number == 1 &&
                root.TryGetProperty("id", out JsonElement identity) &&
                identity.ValueKind == JsonValueKind.String &&
                Guid.TryParseExact(identity.GetString(), "D", out id) && id != Guid.Empty;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The source and size rules every panel message shares.
    /// </summary>
    internal static bool IsFromPanel(string source, string json, Uri panelOrigin) =>
        json.Length <= 256 && Uri.TryCreate(source, UriKind.Absolute, out Uri? sender) &&
        PilotOptions.IsSameOrigin(sender, panelOrigin);

    /// <summary>
    /// localPilot selects the localhost address over the public portal; the id is written in the
    /// same hyphenated form.
    /// </summary>
    public static Uri ApprovalPage(Guid id, bool localPilot) =>
        new(localPilot
            ? $"http://localhost:3000/launcher/wallet/{id:D}"
            : $"https://game-portal.example/launcher/wallet/{id:D}");
}
