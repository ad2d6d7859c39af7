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
}
