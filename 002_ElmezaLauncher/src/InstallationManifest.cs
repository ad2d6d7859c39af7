/*
 * Installs one manifest-described version from a ZIP archive, and re-checks an installed copy
 * against the same manifest. Each archive entry must pass IsSafePath, appear once in
 * Payload.Files, match its declared size and SHA-256, and not be a symbolic link. Entries stream
 * into a randomly named staging folder, which is renamed into place only after every listed file
 * has arrived. The version folder name joins Payload.Version with a prefix of the manifest hash,
 * and an existing folder is verified instead of being extracted again. Reparse points in the root,
 * the versions folder or checked paths abort with InvalidDataException.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Elmeza.Launcher;

/// <summary>Crash-safe ZIP extraction checked against the signed installation manifest.</summary>
public sealed record InstallationFile(string Path, string Sha256, long Bytes);
public sealed record InstallationPayload(
    int Format, long Sequence, string Version, InstallationFile[] Files);

public sealed class InstallationBundle
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public InstallationPayload Payload { get; }
    public byte[] SignedManifest { get; }

    private InstallationBundle(InstallationPayload payload, byte[] manifest)
    {
        Payload = payload;
        SignedManifest = manifest;
    }

    /// <summary>
    /// Checks the signed manifest with the release key and its payload: format 1, a sequence of at
    /// least 1, a version that is one safe path segment, safe listed paths with lowercase SHA-256
    /// digests, and the launcher among them. SignedManifest keeps the bytes given.
    /// </summary>
    public static InstallationBundle Verify(byte[] manifest, string publicKey)
    {
        var payload = ReleaseCatalog.ReadSigned<InstallationPayload>(manifest, publicKey, Json);
        if (payload.Format != 1 || payload.Sequence < 1 || payload.Version is null ||
            !IsSafePath(payload.Version) || payload.Version.Contains('/') || payload.Files is null ||
            payload.Files.Any(file => file is null || file.Path is null || !IsSafePath(file.Path) ||
                file.Sha256 is null || !ReleaseCatalog.Digest.IsMatch(file.Sha256) || file.Bytes < 0) ||
            !payload.Files.Any(file => file.Path == "Elmeza.Launcher.exe"))
            throw new InvalidDataException("O manifesto de instalação não é válido.");
        return new InstallationBundle(payload, manifest);
    }

    /// <summary>
    /// Allows only relative, slash-separated paths up to 240 characters, where every segment starts
    /// with a letter or digit and does not end in a dot. For example, "bin/game.exe" passes, while
    /// "../x", "a//b", "/a", "a\b", "name." and "aux.txt" fail. Reserved device names are matched
    /// in any letter case, with or without an extension.
    /// </summary>
    public static bool IsSafePath(string path) =>
        path is { Length: <= 240 } && !path.StartsWith('/') && !path.Contains('\\') &&
        path.Split('/').All(segment =>
            Regex.IsMatch(segment, "^[A-Za-z0-9][A-Za-z0-9_.-]*$") &&
            !segment.EndsWith('.') &&
            !Regex.IsMatch(segment, "^(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)",
                RegexOptions.IgnoreCase));

    /// <summary>
    /// Returns the full path of the version folder. The caller's stream is left open because the
    /// archive is created with leaveOpen set to true.
    /// </summary>
    public async Task<string> ExtractAsync(Stream zipStream, string installationRoot,
        IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(installationRoot);
        Directory.CreateDirectory(root);
        RejectReparsePoint(root);
        var versions = Path.Combine(root, "versions");
        Directory.CreateDirectory(versions);
        RejectReparsePoint(versions);
        // Only the first 12 of the 64 lowercase hex characters are used. A version "1.4.0"
        // therefore lands in "1.4.0-" followed by those 12 characters, and a different manifest
        // for the same version gets its own folder.
        var identity = Convert.ToHexStringLower(SHA256.HashData(SignedManifest));
        var version = Path.Combine(versions, Payload.Version + "-" + identity[..12]);
        // An existing folder is only checked, not repaired. A mismatch throws out of
        // VerifyInstalledAsync.
        if (Directory.Exists(version))
        {
            await VerifyInstalledAsync(version, cancellationToken);
            return version;
        }
        var staging = Path.Combine(versions, ".staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read, true);
            // Paths are compared case-insensitively. Two manifest paths differing only in case
            // make ToDictionary throw ArgumentException.
            var expected = Payload.Files.ToDictionary(
                file => file.Path, StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long copied = 0;
            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // entry.Length is the size declared in the archive, and the read loop caps the
                // actual bytes separately. Type bits 0xA000 in the Unix mode held in the upper 16
                // bits of ExternalAttributes mark a symbolic link.
                if (!IsSafePath(entry.FullName) ||
                    !expected.TryGetValue(entry.FullName, out var file) ||
                    !seen.Add(entry.FullName) || entry.Length != file.Bytes ||
                    ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                    throw new InvalidDataException("O pacote contém arquivo inesperado ou inválido.");
                var destination = Path.GetFullPath(
                    Path.Combine(staging, file.Path.Replace('/', Path.DirectorySeparatorChar)));
                // The path is normalised before the prefix test, and the separator is appended so
                // a sibling folder whose name merely begins with the staging name does not match.
                if (!destination.StartsWith(staging + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Destino fora da instalação.");
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using var input = entry.Open();
                // CreateNew fails if the file already exists, so nothing in staging is
                // overwritten.
                using var output = new FileStream(destination, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[65536];
                long received = 0;
                while (true)
                {
                    int count = await input.ReadAsync(buffer, cancellationToken);
                    if (count == 0) break;
                    // The size check runs before writing, so no more than the declared byte count
                    // ever reaches disk.
                    if (received + count > file.Bytes)
                        throw new InvalidDataException("Arquivo excede o tamanho declarado.");
                    await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                    hash.AppendData(buffer, 0, count);
                    received += count;
                    copied += count;
                    // Progress is cumulative across all files, not per file.
                    progress?.Report(copied);
                }
                // The hex digest is lowercase and compared ordinally, so manifest Sha256 values
                // must be lowercase to match.
                if (received != file.Bytes ||
                    Convert.ToHexStringLower(hash.GetHashAndReset()) != file.Sha256)
                    throw new InvalidDataException("Arquivo do instalador corrompido.");
            }
            // Every entry was listed and none was repeated, so equal counts mean every listed file
            // arrived.
            if (seen.Count != expected.Count)
                throw new InvalidDataException("O pacote de instalação está incompleto.");
            await File.WriteAllBytesAsync(Path.Combine(staging, "installation.signed.json"),
                SignedManifest, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // A single rename makes the version folder appear only once it is complete. If the
            // folder appeared meanwhile, the move throws and staging is cleaned up below.
            Directory.Move(staging, version);
            return version;
        }
        finally
        {
            // This also runs after success. Staging no longer exists then, so nothing is deleted,
            // and the scope check guards the recursive delete.
            var fullStaging = Path.GetFullPath(staging);
            if (!fullStaging.StartsWith(versions + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFileName(fullStaging).StartsWith(".staging-", StringComparison.Ordinal))
                throw new InvalidOperationException("Limpeza fora do escopo da instalação.");
            if (Directory.Exists(fullStaging)) Directory.Delete(fullStaging, true);
        }
    }

    /// <summary>
    /// Only listed files are checked, so extra files are not noticed. A missing file throws from
    /// the attribute lookup rather than InvalidDataException.
    /// </summary>
    public async Task VerifyInstalledAsync(string versionDirectory,
        CancellationToken cancellationToken = default)
    {
        RejectReparsePoint(versionDirectory);
        foreach (var file in Payload.Files)
        {
            var path = Path.Combine(versionDirectory,
                file.Path.Replace('/', Path.DirectorySeparatorChar));
            // Walks up from the file's folder to versionDirectory itself. For "bin/x/a.dll" it
            // checks bin/x, then bin, then the version folder.
            for (var directory = Path.GetDirectoryName(path);
                 directory is not null && directory.Length >= versionDirectory.Length;
                 directory = Path.GetDirectoryName(directory))
                RejectReparsePoint(directory);
            RejectReparsePoint(path);
            using var input = File.OpenRead(path);
            // The size test short-circuits, so files of the wrong size are never hashed.
            if (input.Length != file.Bytes ||
                Convert.ToHexStringLower(await SHA256.HashDataAsync(input, cancellationToken)) !=
                file.Sha256)
                throw new InvalidDataException("A versão instalada precisa de reparo.");
        }
    }

    /// <summary>
    /// The ReparsePoint attribute covers symbolic links and junctions alike.
    /// </summary>
    private static void RejectReparsePoint(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Links não são aceitos no diretório de instalação.");
    }
}
