/*
 * Models a release payload and indexes its assets by exact path for lookup. IsAssetPath is a
 * standalone filter that accepts only the build manifest, hash-named game build and content files,
 * or files under /assets/ with listed extensions and clean segments. Find returns an asset only
 * when the URL uses the catalogue's scheme and authority and has no user info, query or fragment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Elmeza.Launcher;
public sealed record ReleaseAsset(string Path, string Sha256, long Bytes, bool Essential);
public sealed record LauncherUpdate(long Sequence, string Version, string Path, string Sha256, long Bytes);
public sealed record ReleasePayload(
    int Format,
    long Sequence,
    string Version,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    ReleaseAsset[] Assets,
    LauncherUpdate? Launcher = null);
public sealed record SignedRelease(string Payload, string Signature);
public sealed class ReleaseCatalog {
    public const int MaximumEnvelopeBytes = 4194304;
    private readonly Dictionary<string, ReleaseAsset> assets;
    private static readonly Regex Digest = new("^[a-f0-9]{64}$", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    public ReleasePayload Payload { get; }
    public Uri Origin { get; }
    public IReadOnlyCollection<ReleaseAsset> Assets => assets.Values;
    private ReleaseCatalog(ReleasePayload payload, Uri origin) {
        Payload = payload;
        Origin = origin;
        // ToDictionary throws on duplicate paths, so a payload that lists the same path twice
        // cannot build a catalogue; keys are ordinal, so "/a.webp" and "/A.webp" are distinct.
        assets = payload.Assets.ToDictionary(asset => asset.Path, StringComparer.Ordinal);
    }

    public static bool IsAssetPath(string? path) {
        // Cheap rejections come first: the path must start with a slash, be at most 600
        // characters, and contain no query, fragment, backslash, NUL or empty segment.
        if (path is null || path.Length > 600 || path.Contains('?') || path.Contains('#') || path.Contains('\\') || path.Contains('\0') || path.Contains("//") || !path.StartsWith('/')) return false;
        if (path == "/game/build-manifest.json") return true;
        // Build files need a 32 to 64 character lowercase hex name, for example a .wasm.br file;
        // Content files need exactly 64 hex characters and a .json or .bundle extension.
        if (Regex.IsMatch(path, "^/game/(?:Build/[a-f0-9]{32,64}\\.(?:loader\\.js|data(?:\\.br)?|framework\\.js(?:\\.br)?|wasm(?:\\.br)?)|Content/[a-f0-9]{64}\\.(?:json|bundle))$")) return true;
        // The extension match is case-sensitive, so ".WEBP" fails.
        if (!path.StartsWith("/assets/", StringComparison.Ordinal) || !Regex.IsMatch(path, "\\.(?:webp|ogg|mp3|mp4|wav|glb|gltf|bin|json)$")) return false;
        // Skip(1) drops the empty piece before the leading slash; each segment is percent-decoded,
        // so "/assets/%2e%2e/x.webp" yields ".." and is rejected.
        foreach (string segment in path.Split('/').Skip(1)) {
            string decoded = Uri.UnescapeDataString(segment);
            if (decoded is "" or "." or ".." || decoded.Any(c => char.IsControl(c) || "/\\:%?#".Contains(c))) return false;
        }
        return Uri.IsWellFormedUriString(path, UriKind.Relative);
    }
    /// <summary>
    /// Authority includes any non-default port, and the key is the normalized AbsolutePath, which
    /// must equal a catalogue path exactly; a mismatch returns null.
    /// </summary>
    public ReleaseAsset? Find(Uri uri) => uri.Scheme == Origin.Scheme && uri.Authority == Origin.Authority && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment) ? assets.GetValueOrDefault(uri.AbsolutePath) : null;
}
