/*
 * Models a release payload and indexes its assets by exact path for lookup. IsAssetPath is a
 * standalone filter that accepts only the build manifest, hash-named game build and content files,
 * or files under /assets/ with listed extensions and clean segments. Find returns an asset only
 * when the URL uses the catalogue's scheme and authority and has no user info, query or fragment.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
    internal static readonly Regex Digest = new("^[a-f0-9]{64}$", RegexOptions.Compiled);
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

    /// <summary>
    /// Checks the envelope's size, its RSA SHA-256 signature and every rule of the payload against
    /// now and the highest sequence already accepted; any failure is an InvalidDataException.
    /// </summary>
    public static ReleaseCatalog Verify(byte[] envelope, string publicKey, Uri origin, DateTimeOffset now, long minimumSequence) {
        if (envelope.Length > MaximumEnvelopeBytes) throw new InvalidDataException("O catálogo da distribuição excedeu o limite.");
        ReleasePayload payload = ReadSigned<ReleasePayload>(envelope, publicKey, Json);
        LauncherUpdate? launcher = payload.Launcher;
        if (payload.Format != 1 || payload.Sequence < 1 || payload.Sequence < minimumSequence || payload.IssuedAt > now || now >= payload.ExpiresAt || payload.Assets is null
            || payload.Assets.Any(asset => asset is null || !IsAssetPath(asset.Path) || asset.Sha256 is null || !Digest.IsMatch(asset.Sha256) || asset.Bytes <= 0)
            || (launcher is not null && (launcher.Sequence < 1 || launcher.Sha256 is null || !Digest.IsMatch(launcher.Sha256) || launcher.Bytes <= 0 || launcher.Path is null || !Regex.IsMatch(launcher.Path, "^/launcher/[A-Za-z0-9][A-Za-z0-9_.-]*\\.exe$"))))
            throw new InvalidDataException("O catálogo da distribuição não é válido.");
        try { return new ReleaseCatalog(payload, origin); }
        catch (ArgumentException exception) { throw new InvalidDataException("O catálogo da distribuição repete um recurso.", exception); }
    }

    /// <summary>
    /// Reads the envelope {"payload":"…","signature":"…"} with no other member, checks the RSA
    /// PKCS#1 v1.5 SHA-256 signature over the payload's UTF-8 bytes and returns the payload read
    /// with the caller's options. Shared by the release catalog and the installation manifest.
    /// </summary>
    internal static T ReadSigned<T>(byte[] envelope, string publicKey, JsonSerializerOptions options) where T : class {
        try {
            SignedRelease signed = JsonSerializer.Deserialize<SignedRelease>(envelope, Json) ?? throw new InvalidDataException("Documento assinado ausente.");
            if (signed.Payload is null || signed.Signature is null) throw new InvalidDataException("Documento assinado incompleto.");
            using RSA rsa = RSA.Create();
            rsa.FromXmlString(publicKey);
            if (!rsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(signed.Payload), Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new InvalidDataException("A assinatura da distribuição não é válida.");
            return JsonSerializer.Deserialize<T>(signed.Payload, options) ?? throw new InvalidDataException("Documento assinado vazio.");
        }
        catch (Exception exception) when (exception is JsonException or FormatException or CryptographicException or ArgumentException or NotSupportedException) {
            throw new InvalidDataException("Documento assinado inválido.", exception);
        }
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
