using System.Text.Json;
using Elmeza.Launcher;

namespace Elmeza.Tests;

public class SignedDocumentsTests
{
    private static readonly Uri Origin = new("http://localhost:4000/");
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);

    internal static string Catalog(long sequence = 2, string path = "/game/build-manifest.json", string extra = "") =>
        "{\"format\":1,\"sequence\":" + sequence + ",\"version\":\"1.0.0\",\"issuedAt\":\"2026-12-15T00:00:00+00:00\"," +
        "\"expiresAt\":\"2026-12-22T00:00:00+00:00\"" + extra + ",\"assets\":[{\"path\":\"" + path + "\",\"sha256\":\"" +
        Signing.Hex('a', 64) + "\",\"bytes\":9,\"essential\":true}]}";

    private static string Manifest(params string[] extra) => JsonSerializer.Serialize(new
    {
        format = 1, sequence = 1, version = "1.0.0",
        files = extra.Prepend("Elmeza.Launcher.exe").Select(path => new { path, sha256 = Signing.Hex('b', 64), bytes = 9 })
    });

    [Fact]
    public void SignedDocumentsAreAcceptedWithTheirPayloads()
    {
        ReleaseCatalog catalog = ReleaseCatalog.Verify(Signing.Envelope(Catalog()), Signing.PublicKey, Origin, Now, 2);
        Assert.Equal(2, catalog.Payload.Sequence);
        Assert.NotNull(catalog.Find(new Uri(Origin, "/game/build-manifest.json")));

        byte[] manifest = Signing.Envelope(Manifest());
        InstallationBundle bundle = InstallationBundle.Verify(manifest, Signing.PublicKey);
        Assert.Equal("Elmeza.Launcher.exe", bundle.Payload.Files.Single().Path);
        Assert.Equal(manifest, bundle.SignedManifest);
    }

    [Fact]
    public void CatalogFailuresAreRefused()
    {
        void Refused(byte[] envelope, DateTimeOffset now, long minimum = 0) =>
            Assert.Throws<InvalidDataException>(() => ReleaseCatalog.Verify(envelope, Signing.PublicKey, Origin, now, minimum));

        // The signature covers the payload: changing it after signing, or signing with another key.
        byte[] changed = Signing.Envelope(Catalog());
        string text = System.Text.Encoding.UTF8.GetString(changed).Replace("\\u0022sequence\\u0022:2", "\\u0022sequence\\u0022:3");
        Assert.NotEqual(System.Text.Encoding.UTF8.GetString(changed), text);
        Refused(System.Text.Encoding.UTF8.GetBytes(text), Now);
        Refused(Signing.Envelope(Catalog(), Signing.Other), Now);
        Refused(Signing.Envelope(Catalog()), new DateTimeOffset(2026, 12, 22, 0, 0, 0, TimeSpan.Zero));
        Refused(Signing.Envelope(Catalog()), new DateTimeOffset(2026, 12, 14, 0, 0, 0, TimeSpan.Zero));
        Refused(Signing.Envelope(Catalog(sequence: 2)), Now, minimum: 3);
        Refused(Signing.Envelope(Catalog(extra: ",\"channel\":\"beta\"")), Now);
        Refused(Signing.Envelope(Catalog(path: "/assets/../x.webp")), Now);
    }

    [Fact]
    public void ManifestWithUnsafePathIsRefused()
    {
        Assert.Throws<InvalidDataException>(() => InstallationBundle.Verify(Signing.Envelope(Manifest("bin/../../x.dll")), Signing.PublicKey));
    }
}
