/*
 * Exercises installation bundles made from a signed manifest that lists two in-memory files.
 * Covers extracting a zip into a version folder under "versions", reusing that folder, catching a
 * file changed after install, and refusing archives that differ from the manifest before anything
 * is staged. Also covers which install destinations are accepted and uninstalling through the
 * per-user Uninstall registry key. Every bundle comes from Bundle, which serialises a manifest,
 * wraps it with Signing.Envelope and verifies it against Signing.PublicKey.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Elmeza.Launcher;
using Microsoft.Win32;

namespace Elmeza.Tests;

public class InstallationTests
{
    /// <summary>
    /// Two files with known bytes: "launcher" is 8 bytes and "&lt;html&gt;&lt;/html&gt;" is 13, for
    /// 21 in all.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Files = new()
    {
        ["Elmeza.Launcher.exe"] = Encoding.UTF8.GetBytes("launcher"),
        ["StartupUi/index.html"] = Encoding.UTF8.GetBytes("<html></html>"),
    };

    /// <summary>
    /// Each tuple becomes one entry in the manifest's files array. The fixed version "1.0.0" is the
    /// prefix that the extracted folder's name must carry.
    /// </summary>
    private static InstallationBundle Bundle(IEnumerable<(string Path, string Sha256, long Bytes)> listed) =>
        InstallationBundle.Verify(Signing.Envelope(JsonSerializer.Serialize(new
        {
            format = 1, sequence = 1, version = "1.0.0",
            files = listed.Select(file => new { path = file.Path, sha256 = file.Sha256, bytes = file.Bytes })
        })), Signing.PublicKey);

    /// <summary>
    /// Lists every entry of Files with its real SHA-256 and length, so a zip built from Files
    /// matches this manifest exactly.
    /// </summary>
    private static InstallationBundle Bundle() => Bundle(Files.Select(file => (file.Key, Signing.Sha256(file.Value), (long)file.Value.Length)));

    /// <summary>
    /// leaveOpen is true, so disposing the archive writes the zip's directory and leaves the stream
    /// open. The position is then reset so the reader starts at the first byte.
    /// </summary>
    private static MemoryStream Zip(Dictionary<string, byte[]> files)
    {
        MemoryStream stream = new();
        using (ZipArchive archive = new(stream, ZipArchiveMode.Create, true))
            foreach (var file in files)
                using (Stream entry = archive.CreateEntry(file.Key).Open())
                    entry.Write(file.Value, 0, file.Value.Length);
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public async Task BundleInstallsIntoItsVersionFolderAndIsReused()
    {
        using TemporaryFolder root = new();
        InstallationBundle bundle = Bundle();
        Recorder<long> progress = new();
        string version = await bundle.ExtractAsync(Zip(Files), root.Path, progress);
        // The folder name is the manifest version, a hyphen and 12 lowercase hex characters.
        Assert.Matches("^1\\.0\\.0-[0-9a-f]{12}$", Path.GetFileName(version));
        Assert.Equal(Path.Combine(root.Path, "versions"), Path.GetDirectoryName(version));
        Assert.Equal(Files["StartupUi/index.html"], File.ReadAllBytes(Path.Combine(version, "StartupUi", "index.html")));
        // The last progress value is the total bytes written: 8 + 13 = 21.
        Assert.Equal(Files.Values.Sum(file => file.Length), progress.Items.Last());
        // The signed manifest is stored beside the files, byte for byte.
        Assert.Equal(bundle.SignedManifest, File.ReadAllBytes(Path.Combine(version, "installation.signed.json")));
        // A second run finds the verified folder and extracts nothing.
        Assert.Equal(version, await bundle.ExtractAsync(new MemoryStream(), root.Path));

        // Changing the launcher after install makes VerifyInstalledAsync throw
        // InvalidDataException.
        File.WriteAllText(Path.Combine(version, "Elmeza.Launcher.exe"), "changed!");
        await Assert.ThrowsAsync<InvalidDataException>(() => bundle.VerifyInstalledAsync(version));
    }

    [Fact]
    public async Task DamagedBundlesAreRefusedWithoutStaging()
    {
        InstallationBundle bundle = Bundle();
        async Task Refused(InstallationBundle refusing, Dictionary<string, byte[]> files)
        {
            using TemporaryFolder root = new();
            await Assert.ThrowsAsync<InvalidDataException>(() => refusing.ExtractAsync(Zip(files), root.Path));
            // The versions folder must exist but be empty, so a refused archive leaves no partly
            // staged version behind.
            Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(root.Path, "versions")));
        }
        // The four archives are refused for different reasons. The first has a file the manifest
        // does not list. The second has "launches", the same 8 bytes long as "launcher", so only
        // its hash differs. The third has "launcher!", which is 9 bytes and so the wrong length.
        // The fourth lacks StartupUi/index.html.
        await Refused(bundle, new(Files) { ["extra.dll"] = [1] });
        await Refused(bundle, new(Files) { ["Elmeza.Launcher.exe"] = Encoding.UTF8.GetBytes("launches") });
        await Refused(bundle, new(Files) { ["Elmeza.Launcher.exe"] = Encoding.UTF8.GetBytes("launcher!") });
        await Refused(bundle, new() { ["Elmeza.Launcher.exe"] = Files["Elmeza.Launcher.exe"] });
    }

    [Fact]
    public void DestinationMustBeAnEmptyElmezaFolderOrTheRegisteredRoot()
    {
        using TemporaryFolder parent = new();
        string root = parent.Combine("Elmeza");
        // A folder named Elmeza that does not exist yet is accepted. A folder with another name is
        // refused, and so is an Elmeza folder holding a file.
        Assert.Equal(root, WindowsInstallation.ValidateInstallDestination(root, null));
        Assert.Throws<InvalidOperationException>(() => WindowsInstallation.ValidateInstallDestination(parent.Combine("Jogos"), null));
        parent.Write("Elmeza/notas.txt", [1]);
        Assert.Throws<InvalidOperationException>(() => WindowsInstallation.ValidateInstallDestination(root, null));
        // A non-empty folder is accepted when it equals the registered root, even though the
        // registered value ends with a separator.
        Assert.Equal(root, WindowsInstallation.ValidateInstallDestination(root, root + Path.DirectorySeparatorChar));
    }

    [Fact]
    public async Task UninstallRemovesTheListedFilesEvenWhenAFolderIsGone()
    {
        using TemporaryFolder parent = new();
        string root = parent.Combine("Elmeza");
        string version = await Bundle().ExtractAsync(Zip(Files), root);
        // With StartupUi already deleted, UninstallAsync must still remove the files that are left
        // and the root.
        Directory.Delete(Path.Combine(version, "StartupUi"), true);
        // Stops rather than replacing a registration this account already holds.
        Assert.Null(WindowsInstallation.RegisteredRoot());
        // Registers the root as InstallLocation under the per-user Uninstall\Elmeza key; after
        // UninstallAsync the folder and the registration are both gone.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Elmeza"))
            key.SetValue("InstallLocation", root);
        await WindowsInstallation.UninstallAsync(Signing.PublicKey);
        Assert.False(Directory.Exists(root));
        Assert.Null(WindowsInstallation.RegisteredRoot());
    }
}
