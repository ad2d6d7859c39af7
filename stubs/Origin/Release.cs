/*
 * Stand-in for the vendor's release signing, for this development machine only: builds the
 * release catalog and the install manifest payloads, and wraps them in the signed envelope
 * {"payload":"<payload JSON text>","signature":"<base64>"} (RSA, PKCS#1 v1.5, SHA-256 over the
 * UTF-8 bytes of the payload text). The key is the development key release-key.private.xml,
 * copied beside the program; its first line is a comment and is skipped. Not a production key.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elmeza.Origin;

/* Member order and names follow DESIGN.md, "Catalog payload" and "Install manifest payload". */
internal sealed record ReleaseAsset(string Path, string Sha256, long Bytes, bool Essential);
internal sealed record LauncherUpdate(long Sequence, string Version, string Path, string Sha256, long Bytes);
internal sealed record ReleasePayload(int Format, long Sequence, string Version, DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt, ReleaseAsset[] Assets, LauncherUpdate? Launcher);
internal sealed record InstallationFile(string Path, string Sha256, long Bytes);
internal sealed record InstallationPayload(int Format, long Sequence, string Version, InstallationFile[] Files);
internal sealed record SignedRelease(string Payload, string Signature);

internal static class Release
{
    public const string LauncherPath = "/launcher/Elmeza.Setup.exe";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /* The catalog of DIR's files under game/ (essential) and assets/ (not essential), valid for 7 days. */
    public static byte[] Catalog(string root, long sequence, string version, LauncherUpdate? launcher)
    {
        var assets = new List<ReleaseAsset>();
        foreach (var (folder, essential) in new[] { ("game", true), ("assets", false) })
        {
            foreach (var (relative, full) in Files(Path.Combine(root, folder)))
            {
                var (sha256, bytes) = Hash(full);
                assets.Add(new ReleaseAsset("/" + folder + "/" + relative, sha256, bytes, essential));
            }
        }
        assets.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));
        var now = DateTimeOffset.UtcNow;
        return Sign(new ReleasePayload(1, sequence, version, now, now.AddDays(7), assets.ToArray(), launcher));
    }

    public static LauncherUpdate Launcher(string file, long sequence, string version)
    {
        var (sha256, bytes) = Hash(file);
        return new LauncherUpdate(sequence, version, LauncherPath, sha256, bytes);
    }

    /* Zips every file under DIR (no directory entries) and returns its signed install manifest. */
    public static (byte[] Manifest, int Count) Pack(string from, string zip, long sequence, string version)
    {
        var files = Files(from);
        if (!files.Any(file => file.Relative == "Elmeza.Launcher.exe"))
            throw new InvalidOperationException($"{from} has no Elmeza.Launcher.exe.");
        var listed = new List<InstallationFile>();
        using (var output = new FileStream(zip, FileMode.Create, FileAccess.Write))
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
        {
            foreach (var (relative, full) in files)
            {
                var (sha256, bytes) = Hash(full);
                archive.CreateEntryFromFile(full, relative, CompressionLevel.Optimal);
                listed.Add(new InstallationFile(relative, sha256, bytes));
            }
        }
        return (Sign(new InstallationPayload(1, sequence, version, listed.ToArray())), listed.Count);
    }

    /*
     * Every file under a folder, hidden ones too, as (path relative with '/', full path), sorted
     * ordinally; none if the folder is missing. Symbolic links are left out, as the server refuses them.
     */
    private static List<(string Relative, string Full)> Files(string folder)
    {
        if (!Directory.Exists(folder)) return [];
        var every = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var files = Directory.EnumerateFiles(folder, "*", every)
            .Select(full => (Relative: Path.GetRelativePath(folder, full).Replace(Path.DirectorySeparatorChar, '/'), Full: full))
            .ToList();
        files.Sort((a, b) => string.CompareOrdinal(a.Relative, b.Relative));
        return files;
    }

    private static (string Sha256, long Bytes) Hash(string file)
    {
        using var input = File.OpenRead(file);
        return (Convert.ToHexStringLower(SHA256.HashData(input)), input.Length);
    }

    private static byte[] Sign<T>(T payload)
    {
        var text = JsonSerializer.Serialize(payload, Json);
        using var rsa = RSA.Create();
        rsa.FromXmlString(PrivateKey());
        var signature = rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedRelease(text, Convert.ToBase64String(signature)), Json);
    }

    /* The key file's first line is the comment that marks it as the development key. */
    private static string PrivateKey()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "release-key.private.xml");
        return string.Join("\n", File.ReadAllLines(file).Skip(1));
    }
}
