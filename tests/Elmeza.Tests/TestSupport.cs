/*
 * Shared by the tests: a release key and envelopes signed with it, a small HTTP origin on the
 * loopback address, a progress recorder that keeps reports in order, and game folders shaped like
 * the ones the pilot imports.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Elmeza.Tests;

internal static class Signing
{
    public static readonly RSA Key = Create();
    public static readonly RSA Other = Create();
    public static readonly string PublicKey = Key.ToXmlString(false);

    private static RSA Create()
    {
        RSA rsa = RSA.Create();
        rsa.KeySize = 2048;
        return rsa;
    }

    /// <summary>Signs one at a time: Mono's RSA keys are not safe to share between threads.</summary>
    public static byte[] Envelope(string payload, RSA? key = null)
    {
        byte[] signature;
        lock (Key) signature = (key ?? Key).SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { payload, signature = Convert.ToBase64String(signature) }));
    }

    public static string Sha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static string Hex(char c, int length) => new(c, length);
}

/// <summary>Serves fixed answers by path on 127.0.0.1 and counts the requests for each.</summary>
internal sealed class TestOrigin : IDisposable
{
    private readonly HttpListener listener = new();
    public Dictionary<string, (int Status, byte[] Body)> Answers { get; } = new();
    public Dictionary<string, int> Requests { get; } = new();
    public Uri Address { get; }

    public TestOrigin(int port = 0)
    {
        if (port == 0)
        {
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Address = new Uri($"http://localhost:{port}/");
        listener.Prefixes.Add(Address.AbsoluteUri);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Serve(string path, byte[] body, int status = 200) => Answers[path] = (status, body);

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            string path = context.Request.Url!.AbsolutePath;
            lock (Requests) Requests[path] = Requests.GetValueOrDefault(path) + 1;
            (int status, byte[] body) = Answers.TryGetValue(path, out var answer) ? answer : (404, []);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}

internal sealed class Recorder<T> : IProgress<T>
{
    public List<T> Items { get; } = new();
    public void Report(T value) { lock (Items) Items.Add(value); }
}

/// <summary>A temporary folder removed after the test.</summary>
internal sealed class TemporaryFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "elmeza-test-" + Guid.NewGuid().ToString("N"));
    public TemporaryFolder() => Directory.CreateDirectory(Path);
    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);
    public string Write(string relative, byte[] data)
    {
        string target = Combine(relative.Split('/'));
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
        File.WriteAllBytes(target, data);
        return target;
    }
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>
/// Writes a game folder that the pilot import follows: build-manifest.json naming the Build files
/// and the content manifest, which lists one bundle by digest.
/// </summary>
internal static class GameFolder
{
    public static readonly byte[] Bundle = Encoding.UTF8.GetBytes("bundle bytes");
    public static readonly byte[] Decoded = Encoding.UTF8.GetBytes("decoded game data");

    public static void Write(TemporaryFolder folder, string? loader = null)
    {
        string digest = Signing.Sha256(Bundle);
        byte[] content = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            files = new[] { new { url = "/game/Content/" + digest + ".bundle", sha256 = digest, bytes = Bundle.Length } }
        }));
        string contentName = "Content/" + Signing.Sha256(content) + ".json";
        string build = JsonSerializer.Serialize(new
        {
            loader = loader ?? Signing.Hex('a', 32) + ".loader.js",
            data = Signing.Hex('b', 32) + ".data.br",
            framework = Signing.Hex('c', 32) + ".framework.js",
            code = Signing.Hex('d', 32) + ".wasm",
            content = contentName
        });
        folder.Write("build-manifest.json", Encoding.UTF8.GetBytes(build));
        folder.Write("Build/" + Signing.Hex('a', 32) + ".loader.js", Encoding.UTF8.GetBytes("loader"));
        folder.Write("Build/" + Signing.Hex('b', 32) + ".data.br", BrotliSharpLib.Brotli.CompressBuffer(Decoded, 0, Decoded.Length));
        folder.Write("Build/" + Signing.Hex('c', 32) + ".framework.js", Encoding.UTF8.GetBytes("framework"));
        folder.Write("Build/" + Signing.Hex('d', 32) + ".wasm", Encoding.UTF8.GetBytes("wasm"));
        folder.Write(contentName, content);
        folder.Write("Content/" + digest + ".bundle", Bundle);
    }
}
