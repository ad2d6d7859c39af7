/*
 * Covers the pilot's command-line options and its asset store. Options come as --name value pairs.
 * Import copies a game folder into a content store, which can later be opened and verified with
 * progress counted in files and bytes. URIs under the origin are mapped to assets, and import and
 * verification both throw InvalidDataException when bytes do not match their hash.
 */
using Elmeza.Launcher;

namespace Elmeza.Tests;

public class PilotTests
{
    [Fact]
    public void OptionsAreReadInPairs()
    {
        PilotOptions options = PilotOptions.Parse(["--profile", "demo", "--import-game", "/jogo", "--debug-port", "9222"]);
        // Pairs may come in any order; PilotOptions compares by value.
        Assert.Equal(new PilotOptions("demo", "/jogo", 9222), options);
        // With no arguments the profile is "development".
        Assert.Equal("development", PilotOptions.Parse([]).Profile);
        foreach (string[] args in new[]
        {
            new[] { "--profile" }, ["--perfil", "demo"], ["--profile", "a", "--profile", "b"],
            ["--profile", "meu perfil"], ["--debug-port", "80"], ["--debug-port", "65536"]
        })
            Assert.Throws<ArgumentException>(() => PilotOptions.Parse(args));
    }

    [Fact]
    public async Task GameFolderIsImportedThenOpenedAndVerified()
    {
        using TemporaryFolder game = new();
        using TemporaryFolder content = new();
        GameFolder.Write(game);
        PilotAssetStore imported = await PilotAssetStore.ImportAsync(game.Path, content.Path);
        // The build manifest, four Build files, the content manifest and its bundle.
        Assert.Equal(7, imported.Assets.Count);

        PilotAssetStore store = PilotAssetStore.Open(content.Path);
        Recorder<PilotVerificationProgress> progress = new();
        await store.VerifyAsync(progress);
        // The first report is 0 of 7 files and 0 bytes, the last 7 of 7 with every byte counted.
        Assert.Equal(new PilotVerificationProgress(0, 7, 0, store.Assets.Sum(a => a.Bytes)), progress.Items.First());
        Assert.Equal(new PilotVerificationProgress(7, 7, store.Assets.Sum(a => a.Bytes), store.Assets.Sum(a => a.Bytes)), progress.Items.Last());

        // The data file is looked up by its URI under /game/Build/, and reading its response body
        // gives GameFolder.Decoded.
        PilotAsset data = store.Find(new Uri(PilotOptions.Origin, "/game/Build/" + Signing.Hex('b', 32) + ".data.br"))!;
        using (Stream body = store.OpenResponseBody(data))
        using (MemoryStream read = new())
        {
            body.CopyTo(read);
            Assert.Equal(GameFolder.Decoded, read.ToArray());
        }
        // A name the store does not hold gives null.
        Assert.Null(store.Find(new Uri(PilotOptions.Origin, "/game/Build/missing.wasm")));

        // Objects are stored under their SHA-256, so overwriting the bundle's object with other
        // bytes makes VerifyAsync throw.
        File.WriteAllBytes(content.Combine("objects", Signing.Sha256(GameFolder.Bundle)), "bundle bytez"u8.ToArray());
        await Assert.ThrowsAsync<InvalidDataException>(() => store.VerifyAsync());
    }

    [Fact]
    public async Task ImportRefusesDifferingFilesAndPathsOutsideTheFolder()
    {
        using TemporaryFolder game = new();
        using TemporaryFolder content = new();
        GameFolder.Write(game);
        // Puts a bundle in Content whose name carries the real bundle's hash but whose bytes
        // differ; import must refuse it.
        game.Write("Content/" + Signing.Sha256(GameFolder.Bundle) + ".bundle", "bundle bytez"u8.ToArray());
        await Assert.ThrowsAsync<InvalidDataException>(() => PilotAssetStore.ImportAsync(game.Path, content.Path));

        // A loader path starting with "../" points outside the folder and is refused.
        GameFolder.Write(game, loader: "../" + Signing.Hex('a', 32) + ".loader.js");
        await Assert.ThrowsAsync<InvalidDataException>(() => PilotAssetStore.ImportAsync(game.Path, content.Path));
    }
}
