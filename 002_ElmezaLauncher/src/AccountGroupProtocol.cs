/*
 * Recognises account messages posted from in-app pages and the paths those pages return to, and
 * keeps a small JSON list of group-to-account bindings on disk. TryRead turns a message into an
 * action word; linked, play and confirm also carry a Guid, while open and close carry none. The
 * path builders and IsReturnPath share one shape, so a path built with a non-empty id is accepted
 * back. The bindings store holds nothing in memory: Find and TryRemember re-read the file each
 * time, and TryRemember rewrites the whole file through a temporary copy.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Elmeza.Launcher;

/// <summary>Trusted in-window account link, confirmation, close, and play routes.</summary>
public static class AccountGroupProtocol
{
    public const string CentralPath = "/launcher/accounts";

    /// <summary>
    /// The "D" format gives 36 characters with hyphens, and IsReturnPath parses with that same
    /// format, so the two must change together.
    /// </summary>
    public static string ConfirmationPath(Guid id) => $"{CentralPath}/confirm/{id:D}";
    public static string PlayPath(Guid id) => $"{CentralPath}/play/{id:D}";

    /// <summary>
    /// CentralPath is 18 characters long, so the id starts at index 24 after "/play/" (18+6) and at
    /// index 27 after "/confirm/" (18+9). The rest of the path must be exactly one D-format Guid
    /// other than Guid.Empty, so a trailing slash or query text is rejected.
    /// </summary>
    public static bool IsReturnPath(string path) =>
        path == CentralPath ||
        (path.StartsWith($"{CentralPath}/play/", StringComparison.Ordinal) &&
         Guid.TryParseExact(path[(CentralPath.Length + 6)..], "D", out var playId) &&
         playId != Guid.Empty) ||
        (path.StartsWith($"{CentralPath}/confirm/", StringComparison.Ordinal) &&
         Guid.TryParseExact(path[(CentralPath.Length + 9)..], "D", out var confirmId) &&
         confirmId != Guid.Empty);

    /// <summary>
    /// The three id-carrying kinds are tried first. Only when none of them matches does the id-less
    /// open/close parse below run.
    /// </summary>
    public static bool TryRead(string source, string json, Uri origin,
        out string action, out Guid id)
    {
        // Resetting the outputs means every false return leaves an empty action.
        action = "";
        id = Guid.Empty;
        if (WalletBrowserProtocol.TryReadKind(
                source, json, origin, "elmeza.accounts.linked", out id))
        {
            action = "linked";
            return true;
        }

        if (WalletBrowserProtocol.TryReadKind(
                source, json, origin, "elmeza.accounts.play", out id))
        {
            action = "play";
            return true;
        }

        if (WalletBrowserProtocol.TryReadKind(
                source, json, origin, "elmeza.accounts.confirm", out id))
        {
            action = "confirm";
            return true;
        }

        // The fallback accepts only short messages (at most 256 characters) whose source parses as
        // an absolute URI with the same origin as origin.
        if (!WalletBrowserProtocol.IsFromPanel(source, json, origin)) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // The message must be an object with exactly two properties, an integer version of 1
            // and a string kind. For example, {"version":1,"kind":"elmeza.accounts.close"} yields
            // "close", but any extra property rejects it.
            if (root.ValueKind != JsonValueKind.Object ||
                root.EnumerateObject().Count() != 2 ||
                !root.TryGetProperty("version", out var version) ||
                !version.TryGetInt32(out var parsed) || parsed != 1 ||
                !root.TryGetProperty("kind", out var kind) ||
                kind.ValueKind != JsonValueKind.String) return false;
            action = kind.GetString() switch
            {
                "elmeza.accounts.open" => "open",
                "elmeza.accounts.close" => "close",
                _ => ""
            };
            return action.Length > 0;
        }
        catch (JsonException) { } catch (InvalidOperationException) { }
        // Parse errors end here. So does a version that is not a JSON number, such as "1" as a
        // string, because TryGetInt32 throws InvalidOperationException.
        return false;
    }
}

/// <summary>Group-to-account profile record.</summary>
public sealed record AccountProfileBinding(Guid GroupId, Guid AccountId, Guid InvitationId)
{
    /// <summary>
    /// The "N" format writes the invitation Guid as 32 hex digits without hyphens, so the name
    /// depends only on InvitationId.
    /// </summary>
    public string ProfileName => $"AccountLink-{InvitationId:N}";

    /// <summary>
    /// Load uses this check to discard the whole file if any row fails it, and TryRemember uses it
    /// to refuse a write.
    /// </summary>
    public bool IsValid => GroupId != Guid.Empty && AccountId != Guid.Empty &&
                           InvitationId != Guid.Empty;
}

public sealed class AccountProfileBindingsStore(string directory)
{
    private readonly string path = System.IO.Path.Combine(
        directory, "account-profiles.v1.json");
    /// <summary>
    /// The cap applies on both sides: a file with more than 64 rows loads as empty, and a write
    /// keeps only the first 64 rows.
    /// </summary>
    private const int MaximumBindings = 64;

    /// <summary>
    /// Every expected failure gives an empty list, including a missing file, whose
    /// FileNotFoundException is an IOException.
    /// </summary>
    private System.Collections.Generic.List<AccountProfileBinding> Load()
    {
        try
        {
            using var stream = System.IO.File.OpenRead(path);
            // A file over 16 KiB (16384 bytes) counts as having no bindings and is never parsed.
            if (stream.Length > 16 * 1024)
                return new System.Collections.Generic.List<AccountProfileBinding>();
            var bindings = System.Text.Json.JsonSerializer
                .Deserialize<System.Collections.Generic.List<AccountProfileBinding>>(stream);
            // Loading is all-or-nothing: a null list, too many rows, or one null or invalid row
            // discards everything.
            return bindings is null || bindings.Count > MaximumBindings ||
                   !bindings.All(row => row?.IsValid == true)
                ? new System.Collections.Generic.List<AccountProfileBinding>()
                : bindings;
        }
        catch (Exception exception) when (exception is System.IO.IOException or
            UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return new System.Collections.Generic.List<AccountProfileBinding>();
        }
    }

    /// <summary>
    /// TryRemember keeps each group/account pair unique, so the first match is the only one.
    /// </summary>
    public AccountProfileBinding? Find(Guid groupId, Guid accountId) =>
        Load().FirstOrDefault(row => row.GroupId == groupId && row.AccountId == accountId);

    public bool TryRemember(AccountProfileBinding binding)
    {
        if (!binding.IsValid) return false;
        var bindings = Load();
        // Any old row for the same pair is replaced, and the newest row goes to the front. With 64
        // rows stored plus one new pair, the new row sits at index 0 and the former last row is
        // cut by Take.
        bindings.RemoveAll(row => row.AccountId == binding.AccountId &&
                                  row.GroupId == binding.GroupId);
        bindings.Insert(0, binding);
        // The temporary file gets a unique name beside the target, so concurrent writers never
        // share a temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            System.IO.Directory.CreateDirectory(directory);
            // The anonymous projection writes only the three ids under the same property names
            // Load reads, leaving the computed ProfileName and IsValid out of the file.
            System.IO.File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(
                bindings.Take(MaximumBindings).Select(
                    row => new { row.GroupId, row.AccountId, row.InvitationId })));
            // Overwriting with a move replaces the file in one step, so readers see the old list
            // or the new one, never a partly written file.
            System.IO.File.Move(temporary, path, true);
            return true;
        }
        catch (Exception exception) when (exception is System.IO.IOException or
            UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            // After a successful move the temporary file no longer exists. On failure it is
            // removed here, and cleanup errors are swallowed so they don't change the result.
            try
            {
                if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary);
            }
            catch (Exception exception) when (exception is System.IO.IOException or
                UnauthorizedAccessException) { }
        }
    }
}
