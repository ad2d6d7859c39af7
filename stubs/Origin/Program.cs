/*
 * Stand-in for the vendor's release origin and the news/wallet portal, for this development
 * machine only (HTTP on 127.0.0.1). Not part of the shipped programs.
 *   serve --port P --root DIR [--sequence N] [--version V]
 *         [--launcher FILE --launcher-sequence N --launcher-version V]
 *       serves every file under DIR at its path, and /launcher/current.json, the signed catalog
 *       made at start (plus FILE at /launcher/Elmeza.Setup.exe with --launcher), until killed.
 *   pack --from DIR --zip FILE --manifest FILE --sequence N --version V
 *       zips every file under DIR and writes its signed install manifest.
 * A bad argument or a failure: a message on standard error and a non-zero exit code.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace Elmeza.Origin;

internal static class Program
{
    private const string Usage =
        "usage: Elmeza.Origin serve --port P --root DIR [--sequence N] [--version V] " +
        "[--launcher FILE --launcher-sequence N --launcher-version V]\n" +
        "       Elmeza.Origin pack --from DIR --zip FILE --manifest FILE --sequence N --version V";

    private static async Task<int> Main(string[] args)
    {
        try
        {
            switch (args.FirstOrDefault())
            {
                case "serve":
                    return await Serve(Options(args, ["--port", "--root"],
                        ["--sequence", "--version", "--launcher", "--launcher-sequence", "--launcher-version"]));
                case "pack":
                    return Pack(Options(args, ["--from", "--zip", "--manifest", "--sequence", "--version"], []));
                default:
                    throw new ArgumentException("unknown command");
            }
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine($"Elmeza.Origin: {e.Message}\n{Usage}");
            return 2;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"Elmeza.Origin: {e.Message}");
            return 1;
        }
    }

    private static int Pack(Dictionary<string, string> options)
    {
        var from = Folder(options["--from"]);
        var zip = Path.GetFullPath(options["--zip"]);
        var manifest = Path.GetFullPath(options["--manifest"]);
        var sequence = Sequence(options, "--sequence");
        var version = Text(options, "--version");
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);
        var (signed, count) = Release.Pack(from, zip, sequence, version);
        File.WriteAllBytes(manifest, signed);
        Console.WriteLine($"packed {count} files from {from} into {zip}, manifest {manifest}");
        return 0;
    }

    private static async Task<int> Serve(Dictionary<string, string> options)
    {
        if (!int.TryParse(options["--port"], out var port) || port is < 1 or > 65535)
            throw new ArgumentException("--port must be a number from 1 to 65535");
        var root = Folder(options["--root"]);
        var sequence = options.ContainsKey("--sequence") ? Sequence(options, "--sequence") : 1;
        var version = options.ContainsKey("--version") ? Text(options, "--version") : "1.0.0";
        string? launcherFile = null;
        LauncherUpdate? launcher = null;
        string[] launcherOptions = ["--launcher", "--launcher-sequence", "--launcher-version"];
        if (launcherOptions.Any(options.ContainsKey))
        {
            if (!launcherOptions.All(options.ContainsKey))
                throw new ArgumentException("--launcher, --launcher-sequence and --launcher-version go together");
            launcherFile = Path.GetFullPath(options["--launcher"]);
            if (!File.Exists(launcherFile)) throw new ArgumentException($"no such file: {launcherFile}");
            launcher = Release.Launcher(launcherFile, Sequence(options, "--launcher-sequence"), Text(options, "--launcher-version"));
        }
        var catalog = Release.Catalog(root, sequence, version, launcher);

        // Both prefixes bind the loopback address; HttpListener matches a request by its Host header.
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        Console.WriteLine($"serving http://127.0.0.1:{port}/ from {root}");
        Console.Out.Flush();

        using var stop = new CancellationTokenSource();
        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            stop.Cancel();
        }
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        using var stopping = stop.Token.Register(listener.Stop);
        while (!stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
                break;
            }
            _ = Task.Run(() => Answer(context, root, catalog, launcherFile));
        }
        return 0;
    }

    private static async Task Answer(HttpListenerContext context, string root, byte[] catalog, string? launcherFile)
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Url!.AbsolutePath;
        var status = 500;
        try
        {
            string? file = null;
            byte[]? body = null;
            if (request.HttpMethod != "GET") status = 405;
            else if (path == "/launcher/current.json") (status, body) = (200, catalog);
            else if (path == Release.LauncherPath && launcherFile is not null) (status, file) = (200, launcherFile);
            else (status, file) = Resolve(root, Uri.UnescapeDataString(path));

            response.StatusCode = status;
            if (status == 405) response.AddHeader("Allow", "GET");
            if (status != 200)
            {
                response.ContentLength64 = 0;
            }
            else if (body is not null)
            {
                response.ContentType = ContentType(path);
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
            }
            else
            {
                using var input = File.OpenRead(file!);
                response.ContentType = ContentType(file!);
                response.ContentLength64 = input.Length;
                await input.CopyToAsync(response.OutputStream);
            }
            response.Close();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"{request.HttpMethod} {path}: {e.Message}");
            response.Abort();
        }
        Console.WriteLine($"{request.HttpMethod} {path} {status}");
    }

    /* A URL path to a file under root: 400 for "..", a link or anything outside root; 404 when missing. */
    private static (int Status, string? File) Resolve(string root, string path)
    {
        if (!path.StartsWith('/') || path.Contains('\\') || path.Contains('\0') ||
            path.Split('/').Any(segment => segment is "." or ".."))
            return (400, null);
        var full = Path.GetFullPath(Path.Combine(root, path[1..]));
        if (full == root) return (404, null);
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            return (400, null);
        for (var step = full; step.Length > root.Length; step = Path.GetDirectoryName(step)!)
            if (new FileInfo(step).LinkTarget is not null) return (400, null);
        return File.Exists(full) ? (200, full) : (404, null);
    }

    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".json" => "application/json",
        ".js" => "text/javascript",
        ".html" => "text/html; charset=utf-8",
        ".css" => "text/css",
        ".wasm" => "application/wasm",
        _ => "application/octet-stream"
    };

    /* "--name value" pairs after the command: every required one, no unknown or repeated name. */
    private static Dictionary<string, string> Options(string[] args, string[] required, string[] optional)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 1; i < args.Length; i += 2)
        {
            if (!required.Contains(args[i]) && !optional.Contains(args[i]))
                throw new ArgumentException($"unknown option {args[i]}");
            if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException($"{args[i]} needs a value");
            if (!options.TryAdd(args[i], args[i + 1]))
                throw new ArgumentException($"{args[i]} given twice");
        }
        foreach (var name in required.Where(name => !options.ContainsKey(name)))
            throw new ArgumentException($"{name} is required");
        return options;
    }

    private static string Folder(string value)
    {
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
        return Directory.Exists(folder) ? folder : throw new ArgumentException($"no such folder: {folder}");
    }

    private static long Sequence(Dictionary<string, string> options, string name) =>
        long.TryParse(options[name], out var value) && value >= 1
            ? value
            : throw new ArgumentException($"{name} must be a whole number of at least 1");

    private static string Text(Dictionary<string, string> options, string name) =>
        options[name].Trim().Length > 0 ? options[name] : throw new ArgumentException($"{name} must not be empty");
}
