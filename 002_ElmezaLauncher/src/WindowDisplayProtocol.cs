/*
 * Defines the supported window sizes and saves a chosen size and fullscreen flag as versioned JSON
 * in the data directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Elmeza.Launcher;

public sealed record WindowDisplayPreferences(int Width, int Height, bool Fullscreen)
{
    public static WindowDisplayPreferences Default { get; } =
        new(1280, 720, false);

    /// <summary>
    /// Only an exact match with a listed resolution counts; the default 1280 by 720 is the first
    /// entry.
    /// </summary>
    public bool IsSupported =>
        WindowDisplayProtocol.Resolutions.Any(size =>
            size.Width == Width && size.Height == Height);
}

/// <summary>
/// Persists the two presentation-only launcher preferences in the same per-
/// installation data directory as the other local launcher settings.
/// </summary>
public sealed class WindowDisplayPreferencesStore
{
    private string directory;
    private readonly string path;
    /// <summary>
    /// Last preferences written by this instance; record equality lets an identical save skip the
    /// disk.
    /// </summary>
    private WindowDisplayPreferences? saved;

    public WindowDisplayPreferencesStore(string directory)
    {
        this.directory = directory;
        path = Path.Combine(directory, "window-display.v1.json");
    }

    public bool TrySave(WindowDisplayPreferences preferences)
    {
        if (!preferences.IsSupported)
            return false;
        // saved starts null, so the first call always writes.
        if (preferences == saved)
            return true;
        // A uniquely named staging file is written first and then moved over the target, so the
        // settings file is replaced in one step rather than left half written.
        string staging = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(staging, JsonSerializer.Serialize(new
            {
                version = 1,
                width = preferences.Width,
                height = preferences.Height,
                fullscreen = preferences.Fullscreen
            }));
            File.Move(staging, path, overwrite: true);
            saved = preferences;
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors turn into false; other exceptions propagate.
            return false;
        }
        finally
        {
            // Removes the staging file when the move did not happen; a failed cleanup is ignored
            // so it cannot change the result.
            try
            {
                if (File.Exists(staging))
                    File.Delete(staging);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
public sealed record WindowResolution(int Width, int Height);

public sealed record WindowDisplayCommand(string Action, WindowResolution? Resolution = null);

public static class WindowDisplayProtocol
{
    /// <summary>
    /// Offered sizes in ascending order; IsSupported checks against this list.
    /// </summary>
    public static IReadOnlyList<WindowResolution> Resolutions { get; } = Array.AsReadOnly(
    [
        new WindowResolution(1280, 720),
        new WindowResolution(1600, 900),
        new WindowResolution(1920, 1080),
        new WindowResolution(2560, 1440)
    ]);

    /// <summary>
    /// Reads {"kind":"elmeza.window.display","version":1,"action":"fullscreen"|"windowed"} and
    /// {…,"action":"resolution","width":W,"height":H} posted from the panel origin, with the size
    /// and source rules of WalletBrowserProtocol; a resolution must be one of Resolutions.
    /// </summary>
    public static bool TryRead(string source, string json, Uri panelOrigin, out WindowDisplayCommand command)
    {
        command = null!;
        if (!WalletBrowserProtocol.IsFromPanel(source, json, panelOrigin))
            return false;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("kind", out JsonElement kind) || kind.ValueKind != JsonValueKind.String ||
                kind.GetString() != "elmeza.window.display" ||
                !root.TryGetProperty("version", out JsonElement version) || version.ValueKind != JsonValueKind.Number ||
                !version.TryGetInt32(out int number) || number != 1 ||
                !root.TryGetProperty("action", out JsonElement action) || action.ValueKind != JsonValueKind.String)
                return false;
            int members = root.EnumerateObject().Count();
            if (action.GetString() is "fullscreen" or "windowed" && members == 3)
            {
                command = new WindowDisplayCommand(action.GetString()!);
                return true;
            }
            // A resolution carries exactly two more members, both integers naming a listed size.
            if (action.GetString() != "resolution" || members != 5 ||
                !root.TryGetProperty("width", out JsonElement width) || width.ValueKind != JsonValueKind.Number ||
                !root.TryGetProperty("height", out JsonElement height) || height.ValueKind != JsonValueKind.Number ||
                !width.TryGetInt32(out int w) || !height.TryGetInt32(out int h) ||
                !Resolutions.Contains(new WindowResolution(w, h)))
                return false;
            command = new WindowDisplayCommand("resolution", new WindowResolution(w, h));
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
