/*
 * Keeps a content-addressed store in which each file sits under root/objects, named by its
 * lowercase SHA-256 hex, and catalog.json maps each URL to that hash and size. ImportAsync follows
 * the build manifest to the player files, then the content manifest to the bundles, and hashes
 * every file as it copies it. It then builds the store, which re-validates the set, and writes the
 * catalog last. Open reloads that catalog, and FromRelease builds a store from a release catalog
 * with its own origin. Find maps a request to an entry, OpenVerified re-hashes the object before
 * returning it, and OpenResponseBody also decompresses ".br" files.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace Elmeza.Launcher;

/// <summary>A row of the store's catalog.json: the request path, its object's hash and size.</summary>
public sealed record PilotAsset(string Url, string Sha256, long Bytes);
public sealed record PilotVerificationProgress(int FilesVerified, int TotalFiles, long BytesVerified, long TotalBytes);

public sealed class PilotAssetStore
{
    /// <summary>
    /// Matches exactly the form Convert.ToHexStringLower gives a SHA-256 hash, so stored and
    /// computed digests compare with plain string equality.
    /// </summary>
    private static readonly Regex Digest = new("^[a-f0-9]{64}$", RegexOptions.Compiled);
    /// <summary>
    /// Allow-list of built-in paths: Build files named by 32 to 64 hex digits (".br" is allowed on
    /// all but the loader), Content json or bundle files named by a 64-hex digest, and the single
    /// build manifest; "/game/Build/x.wasm" fails because its name is not hex.
    /// </summary>
    private static readonly Regex AssetUrl = new(@"^/game/(?:Build/[a-f0-9]{32,64}\.(?:loader\.js|data(?:\.br)?|framework\.js(?:\.br)?|wasm(?:\.br)?)|Content/[a-f0-9]{64}\.(?:json|bundle)|build-manifest\.json)$", RegexOptions.Compiled);
    private readonly string root;
    private readonly Uri origin;
    private readonly Dictionary<string, PilotAsset> entries;

    public IReadOnlyCollection<PilotAsset> Assets => entries.Values;

    /// <summary>
    /// One bad entry rejects the whole catalog: a disallowed URL, a malformed digest, a size of
    /// zero or above 512 MiB, or a repeated URL, which TryAdd reports as false.
    /// </summary>
    private PilotAssetStore(string root, IEnumerable<PilotAsset> assets, Uri? origin = null)
    {
        this.root = Path.GetFullPath(root);
        this.origin = origin ?? PilotOptions.Origin;
        entries = new(StringComparer.Ordinal);
        foreach (PilotAsset asset in assets)
        {
            bool builtIn = AssetUrl.IsMatch(asset.Url);
            // Tests the origin parameter, not the field, so release paths are accepted only
            // through FromRelease; Open and ImportAsync pass no origin and get only AssetUrl
            // paths.
            bool fromRelease = origin is not null && ReleaseCatalog.IsAssetPath(asset.Url);
            if ((!builtIn && !fromRelease) || !Digest.IsMatch(asset.Sha256) || asset.Bytes <= 0 ||
                asset.Bytes > 512L * 1024 * 1024 || !entries.TryAdd(asset.Url, asset))
                throw new InvalidDataException("Catálogo piloto inválido.");
        }

        // The build manifest is the entry point the player is loaded from, so a store without it
        // is refused.
        if (!entries.ContainsKey("/game/build-manifest.json"))
            throw new InvalidDataException("Player ausente do catálogo piloto.");
    }
    /// <summary>
    /// Passing the catalog's Origin makes Find answer requests for that host instead of the local
    /// one.
    /// </summary>
    public static PilotAssetStore FromRelease(string root, ReleaseCatalog catalog) => new(root,
        catalog.Assets.Select(asset => new PilotAsset(asset.Path, asset.Sha256, asset.Bytes)), catalog.Origin);

    /// <summary>
    /// Deserializing a JSON null gives null, which throws; the constructor re-validates every
    /// entry, but whether the object files exist is only checked by VerifyAsync and OpenVerified.
    /// </summary>
    public static PilotAssetStore Open(string root)
    {
        PilotAsset[] assets = JsonSerializer.Deserialize<PilotAsset[]>(
            File.ReadAllText(Path.Combine(root, "catalog.json"))) ??
            throw new InvalidDataException("Catálogo piloto ausente.");
        return new(root, assets);
    }

    public static async Task<PilotAssetStore> ImportAsync(
        string source, string root, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Trimming the trailing separator lets the prefix test below append exactly one, e.g.
        // "C:\src\" becomes "C:\src" and is tested as "C:\src\".
        string sourceRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source));
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(Path.Combine(root, "objects"));
        List<PilotAsset> assets = new();

        // Shared by every import step: it checks the URL, confines the path to the source folder,
        // hashes the file, compares it with any expected hash and size, stores it under
        // objects/<hash> and appends it to assets.
        async Task<PilotAsset> Copy(string relative, string? expectedHash = null, long? expectedBytes = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string url = "/game/" + relative;
            if (!AssetUrl.IsMatch(url)) throw new InvalidDataException("Recurso fora do catálogo permitido.");
            string input = Path.GetFullPath(Path.Combine(
                sourceRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            // A relative path containing ".." resolves outside sourceRoot and is rejected; the
            // comparison ignores case, as Windows paths do.
            if (!input.StartsWith(sourceRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Caminho de importação inválido.");
            using FileStream stream = new(input, FileMode.Open, FileAccess.Read, FileShare.Read);
            string hash = Convert.ToHexStringLower(
                await SHA256.HashDataAsync(stream, cancellationToken));
            if ((expectedHash is not null && hash != expectedHash) ||
                (expectedBytes is not null && stream.Length != expectedBytes))
                throw new InvalidDataException("Integridade do recurso de origem inválida.");
            string target = Path.Combine(root, "objects", hash);
            bool reusable = false;
            // An existing object is reused only if its length and hash still match; otherwise it
            // is rewritten, so re-importing repairs a damaged object.
            if (File.Exists(target))
            {
                using FileStream old = File.OpenRead(target);
                reusable = old.Length == stream.Length &&
                    Convert.ToHexStringLower(await SHA256.HashDataAsync(old, cancellationToken)) == hash;
            }

            if (!reusable)
            {
                // A unique partial name keeps parallel writers apart, and the move is the last
                // step, so the target only ever appears complete; finally removes a partial left
                // by a failure or cancellation.
                string temporary = target + "." + Guid.NewGuid().ToString("N") + ".partial";
                try
                {
                    // Hashing read the stream to its end, so it must be rewound before copying.
                    stream.Position = 0;
                    using (FileStream output = new(
                        temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        await stream.CopyToAsync(output, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    File.Move(temporary, target, overwrite: true);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }

            PilotAsset asset = new(url, hash, stream.Length);
            assets.Add(asset);
            return asset;
        }

        PilotAsset build = await Copy("build-manifest.json");
        // Parses the stored copy rather than the source, so the bytes read are the ones that were
        // hashed.
        byte[] buildBytes = await File.ReadAllBytesAsync(Path.Combine(root, "objects", build.Sha256));
        using JsonDocument player = JsonDocument.Parse(buildBytes);
        // Each property names a file under Build/; GetProperty throws if one is missing, and Copy
        // rejects any name outside AssetUrl.
        foreach (string name in new[] { "loader", "data", "framework", "code" })
            await Copy("Build/" + player.RootElement.GetProperty(name).GetString());
        string content = player.RootElement.GetProperty("content").GetString() ??
            throw new InvalidDataException("Manifesto de conteúdo ausente.");
        if (!Regex.IsMatch(content, @"^Content/[a-f0-9]{64}\.json$"))
            throw new InvalidDataException("Caminho de conteúdo inválido.");
        // The content manifest is named by its own hash, so the name without its extension is the
        // expected digest: "Content/<64 hex>.json" gives "<64 hex>".
        PilotAsset manifest = await Copy(content, Path.GetFileNameWithoutExtension(content));
        byte[] contentBytes = await File.ReadAllBytesAsync(Path.Combine(root, "objects", manifest.Sha256));
        using JsonDocument contentManifest = JsonDocument.Parse(contentBytes);
        foreach (JsonElement file in contentManifest.RootElement.GetProperty("files").EnumerateArray())
        {
            string digest = file.GetProperty("sha256").GetString()!;
            string url = file.GetProperty("url").GetString()!;
            // Each bundle's URL must be exactly its digest path, so url[6..] removes "/game/" and
            // leaves "Content/<digest>.bundle".
            if (!Digest.IsMatch(digest) || url != "/game/Content/" + digest + ".bundle")
                throw new InvalidDataException("Bundle fora do catálogo permitido.");
            await Copy(url[6..], digest, file.GetProperty("bytes").GetInt64());
        }

        // Built before the catalog is written so that an invalid set, such as a repeated URL, is
        // never saved.
        PilotAssetStore store = new(root, assets);
        var indexTemp = Path.Combine(root, "catalog." + Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            await File.WriteAllTextAsync(indexTemp, JsonSerializer.Serialize(assets), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(indexTemp, Path.Combine(root, "catalog.json"), overwrite: true);
        }
        finally { if (File.Exists(indexTemp)) File.Delete(indexTemp); }
        return store;
    }

    public async Task VerifyAsync(
        IProgress<PilotVerificationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Stops at the first object whose size or hash is wrong; progress reports files done,
        // total files, bytes done and total bytes, once at the start and after each file.
        long totalBytes = entries.Values.Sum(asset => asset.Bytes);
        long verifiedBytes = 0;
        int verifiedFiles = 0;
        progress?.Report(new(0, entries.Count, 0, totalBytes));
        foreach (PilotAsset asset in entries.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using FileStream input = new(Path.Combine(root, "objects", asset.Sha256),
                FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            if (input.Length != asset.Bytes ||
                Convert.ToHexStringLower(
                    await SHA256.HashDataAsync(input, cancellationToken)) != asset.Sha256)
                throw new InvalidDataException("Arquivo local corrompido. Reimporte os artefatos do piloto.");
            verifiedBytes += asset.Bytes;
            progress?.Report(new(++verifiedFiles, entries.Count, verifiedBytes, totalBytes));
        }
    }

    /// <summary>
    /// Accepts only the store's origin, with no query or fragment, and the absolute path must equal
    /// a catalog URL exactly (ordinal comparison); anything else returns null.
    /// </summary>
    public PilotAsset? Find(Uri uri) =>
        PilotOptions.IsSameOrigin(uri, origin) && string.IsNullOrEmpty(uri.Query) &&
        string.IsNullOrEmpty(uri.Fragment) && entries.TryGetValue(uri.AbsolutePath, out PilotAsset? asset)
            ? asset
            : null;

    public Stream OpenVerified(PilotAsset asset)
    {
        // The asset passed in must equal the entry registered under its URL, so a made-up asset
        // with the right URL but a different hash or size is refused.
        if (!entries.TryGetValue(asset.Url, out PilotAsset? registered) || registered != asset)
            throw new InvalidDataException("Recurso não registrado.");
        // The object is re-hashed on every open, so a change made after VerifyAsync is still
        // caught; the caller owns the returned stream, which is positioned at 0.
        FileStream stream = new(Path.Combine(root, "objects", asset.Sha256), FileMode.Open,
            FileAccess.Read, FileShare.Read);
        try
        {
            if (stream.Length != asset.Bytes ||
                Convert.ToHexStringLower(SHA256.HashData(stream)) != asset.Sha256)
                throw new InvalidDataException("Arquivo local corrompido. Reimporte os artefatos do piloto.");
            stream.Position = 0;
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }

    public Stream OpenResponseBody(PilotAsset asset)
    {
        Stream raw = OpenVerified(asset);
        // Files without ".br" are returned as stored; compressed ones are decoded fully first, so
        // the size limit and the empty check apply before anything is returned.
        if (!asset.Url.EndsWith(".br", StringComparison.Ordinal)) return raw;
        string temporary = Path.Combine(root, "decode-" + Guid.NewGuid().ToString("N") + ".tmp");
        FileStream? decoded = null;
        try
        {
            // DeleteOnClose removes the temporary file once the caller disposes the returned
            // stream.
            decoded = new(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read,
                65536, FileOptions.DeleteOnClose);
            using (raw)
            using (BrotliStream stream = new(raw, CompressionMode.Decompress))
            {
                byte[] bytes = new byte[65536];
                int read;
                while ((read = stream.Read(bytes)) > 0)
                {
                    // Tested before each write, so decoded output never goes past the same 512 MiB
                    // limit the catalog enforces.
                    if (decoded.Length + read > 512L * 1024 * 1024)
                        throw new InvalidDataException("Recurso descomprimido excede o limite do piloto.");
                    decoded.Write(bytes, 0, read);
                }
            }
            if (decoded.Length == 0) throw new InvalidDataException("Recurso Brotli vazio.");
            decoded.Position = 0;
            return decoded;
        }
        catch
        {
            raw.Dispose();
            decoded?.Dispose();
            throw;
        }
    }
}
