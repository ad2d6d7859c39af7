/*
 * Manages a per-user installation whose root folder must carry the game's name, recorded under a
 * current-user Uninstall registry key. InstallAsync checks that the game is closed and validates
 * the destination against the registered root. It then refuses a lower install sequence, extracts
 * the bundle, keeps a copy of the setup program and creates a shortcut, writing the registry entry
 * last. UninstallAsync reads the root back from that entry, re-verifies each version folder's
 * signed manifest and deletes only the files that manifest lists. Afterwards it removes the key,
 * shortcut, setup copy and any folders left empty, checking paths for reparse points throughout.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Elmeza.Launcher;

[SupportedOSPlatform("windows")]
public static class WindowsInstallation
{
    /// <summary>
    /// The presence of this key marks an existing installation; it holds InstallLocation,
    /// InstallSequence and the uninstall command.
    /// </summary>
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Elmeza";
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "Elmeza");
    private static string Shortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Elmeza.lnk");

    public static void RequireGameClosed()
    {
        // Each Process is disposed by the using below, and any matching process that has not
        // exited aborts before anything changes.
        foreach (var process in Process.GetProcessesByName("Elmeza.Launcher"))
        {
            using var owned = process;
            if (!owned.HasExited) throw new InvalidOperationException("Feche o Elmeza antes de instalar ou remover uma versão.");
        }
    }

    public static string? RegisteredRoot()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
        // Returns null only when no key exists; a stored location that fails ValidateRoot throws
        // instead.
        return key is null ? null : ValidateRoot(key.GetValue("InstallLocation") as string);
    }

    public static async Task<string> InstallAsync(
        InstallationBundle bundle, Stream payload, string setupExecutable, string destination,
        IProgress<long> progress, CancellationToken cancellationToken)
    {
        RequireGameClosed();
        // Passing the registered root lets a reinstall into that same folder skip the non-empty
        // folder check.
        var root = ValidateInstallDestination(destination, RegisteredRoot());
        // With a stored sequence of 7 and a bundle sequence of 5 this throws; equal values pass,
        // and a missing or non-numeric value skips the check.
        using (var registration = Registry.CurrentUser.OpenSubKey(RegistryPath))
            if (long.TryParse(registration?.GetValue("InstallSequence") as string, out var installed)
                && installed > bundle.Payload.Sequence)
                throw new InvalidOperationException("Este instalador é anterior à versão instalada.");
        var savedSetup = Path.Combine(root, "Elmeza.Setup.exe");
        // The existing setup copy must not be a link before the copy below overwrites it.
        if (File.Exists(savedSetup)) RejectLink(savedSetup);
        var selected = await bundle.ExtractAsync(payload, root, progress, cancellationToken);
        // The copy is skipped when the running setup already is the saved file, since copying a
        // file onto itself would fail.
        if (!Path.GetFullPath(setupExecutable).Equals(savedSetup, StringComparison.OrdinalIgnoreCase))
            File.Copy(setupExecutable, savedSetup, true);
        var executable = Path.Combine(selected, "Elmeza.Launcher.exe");
        CreateShortcut(executable, selected);

        // Registration is written only after extraction and shortcut creation succeed, so a
        // failure leaves any earlier entry as it was.
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath)!;
        key.SetValue("DisplayName", "Elmeza");
        key.SetValue("Publisher", "Elmeza");
        key.SetValue("DisplayVersion", bundle.Payload.Version);
        // Invariant culture keeps the value parseable by the long.TryParse check above.
        key.SetValue("InstallSequence", bundle.Payload.Sequence.ToString(CultureInfo.InvariantCulture));
        key.SetValue("InstallLocation", root);
        key.SetValue("DisplayIcon", executable);
        // The path is quoted so a root containing spaces stays a single argument.
        key.SetValue("UninstallString", $"\"{savedSetup}\" --uninstall");
        key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
        return executable;
    }

    public static string ValidateInstallDestination(string destination, string? registeredRoot)
    {
        var root = ValidateRoot(destination);
        // Both roots are compared after validation, ignoring case; otherwise a missing or empty
        // folder is accepted and a non-empty one is refused.
        var isMaintenance = registeredRoot is not null && string.Equals(
            ValidateRoot(registeredRoot), root, StringComparison.OrdinalIgnoreCase);
        if (!isMaintenance && Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())
            throw new InvalidOperationException("A pasta Elmeza do local escolhido já contém arquivos. Escolha outro local.");
        return root;
    }

    private static string ValidateRoot(string? path)
    {
        // A UNC path such as \\server\share is refused by its leading double backslash, and a null
        // registry value also ends here.
        if (path is null || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\"))
            throw new InvalidOperationException("Escolha uma pasta em um disco local.");
        var resolved = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (!string.Equals(Path.GetFileName(resolved), "Elmeza", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Pasta de instalação inválida.");
        // Walks from the root up through every ancestor to the drive root, refusing a link at any
        // level; levels not yet created pass.
        for (var current = resolved; current is not null; current = Path.GetDirectoryName(current))
            RejectLink(current);
        return resolved;
    }

    private static void RejectLink(string path)
    {
        try
        {
            // Missing paths pass silently, so callers may check targets created later; only an
            // existing entry marked as a reparse point throws.
            if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("Links e redirecionamentos de pasta não são aceitos na instalação.");
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    private static void CreateShortcut(string executable, string workingDirectory)
    {
        object? shell = null, link = null;
        try
        {
            // The WScript.Shell COM object is used through late binding, and both COM objects are
            // released in finally even if Save throws.
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new InvalidOperationException("O Windows não disponibilizou o criador de atalhos."));
            dynamic ownedShell = shell;
            link = ownedShell.CreateShortcut(Shortcut);
            dynamic ownedLink = link;
            ownedLink.TargetPath = executable;
            ownedLink.WorkingDirectory = workingDirectory;
            ownedLink.Description = "Elmeza";
            ownedLink.IconLocation = executable + ",0";
            ownedLink.Save();
        }
        finally
        {
            if (link is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
            if (shell is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }

    public static async Task UninstallAsync(string trustedPublicKey)
    {
        RequireGameClosed();
        var root = RegisteredRoot() ?? throw new InvalidOperationException("Instalação Elmeza não encontrada neste usuário.");
        using var registration = Registry.CurrentUser.OpenSubKey(RegistryPath);
        if (registration is null || !Directory.Exists(root)) throw new InvalidOperationException("Instalação Elmeza não encontrada neste usuário.");
        var versions = Path.Combine(root, "versions");
        RejectLink(versions);
        var savedSetup = Path.Combine(root, "Elmeza.Setup.exe");
        RejectLink(savedSetup);
        if (Directory.Exists(versions)) foreach (var directory in Directory.EnumerateDirectories(versions))
        {
            if (File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("Link inesperado na instalação; remoção interrompida.");
            var manifestPath = Path.Combine(directory, "installation.signed.json");
            // Folders without a manifest are skipped and left on disk.
            if (!File.Exists(manifestPath)) continue;
            RejectLink(manifestPath);
            // Verification throws on a manifest not signed by the trusted key, before any file in
            // this folder is deleted.
            var bundle = InstallationBundle.Verify(await File.ReadAllBytesAsync(manifestPath), trustedPublicKey);
            // The folder name must be the version, a hyphen and the first 12 lowercase hex digits
            // of the manifest's SHA-256, so a manifest moved to another folder is refused.
            var expected = bundle.Payload.Version + "-"
                + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bundle.SignedManifest))[..12];
            if (Path.GetFileName(directory) != expected)
                throw new InvalidDataException("Diretório da versão não corresponde ao pacote.");
            foreach (var file in bundle.Payload.Files)
            {
                // A listed path such as ../x resolves outside the folder and fails the prefix
                // test.
                var target = Path.GetFullPath(Path.Combine(directory, file.Path.Replace('/', Path.DirectorySeparatorChar)));
                if (!target.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Remoção fora do escopo da instalação.");
                // Every existing directory from the file's parent up to the version folder is
                // checked, so no deletion passes through a link; a missing one holds no file to
                // delete.
                for (var current = Path.GetDirectoryName(target); current is not null && current.Length >= directory.Length; current = Path.GetDirectoryName(current))
                    if (Directory.Exists(current) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                        throw new InvalidDataException("Link inesperado; remoção interrompida.");
                if (File.Exists(target)) File.Delete(target);
            }
            File.Delete(manifestPath);
            RemoveEmptyDirectories(directory);
        }
        if (Directory.Exists(versions) && !Directory.EnumerateFileSystemEntries(versions).Any()) Directory.Delete(versions);
        // The open handle is closed before the tree is deleted; false ignores a key that is
        // already gone.
        registration.Dispose();
        Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
        if (File.Exists(Shortcut)) File.Delete(Shortcut);
        if (File.Exists(savedSetup)) File.Delete(savedSetup);
        // The root is removed only when empty, so unlisted files keep it in place.
        if (!Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
    }

    private static void RemoveEmptyDirectories(string directory)
    {
        // Depth-first order deletes emptied children before their parent is tested; linked
        // children are not entered, and their presence keeps the parent.
        foreach (var child in Directory.EnumerateDirectories(directory))
            if (!File.GetAttributes(child).HasFlag(FileAttributes.ReparsePoint)) RemoveEmptyDirectories(child);
        if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
    }
}
