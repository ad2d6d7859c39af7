/*
 * Keeps release files on disk under names that are their lowercase SHA-256 hex. A file that
 * already matches the declared size and hash is reused. Otherwise it is downloaded into a partial
 * file, checked for status, URI, length and hash, and then moved into place. A semaphore for each
 * hash stops two callers from writing the same object at once.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;

namespace Elmeza.Launcher;

public sealed class RemoteAssetCache(string root,ReleaseCatalog catalog,HttpClient http)
{
    private readonly string root=Path.GetFullPath(root);
    private readonly ConcurrentDictionary<string,SemaphoreSlim> locks=new(StringComparer.Ordinal);

    /// <summary>
    /// Redirects are refused and no decompression is done, so the bytes that are hashed are exactly
    /// the bytes the origin served.
    /// </summary>
    public static HttpClientHandler CreateHttpHandler()=>new()
    {
        AllowAutoRedirect=false,
        AutomaticDecompression=DecompressionMethods.None,
        UseCookies=false,
        MaxConnectionsPerServer=4,
    };

    /// <summary>
    /// The client has no overall timeout. Every call sets its own deadlines through linked
    /// cancellation tokens.
    /// </summary>
    public static HttpClient CreateHttpClient()=>new(CreateHttpHandler()){Timeout=Timeout.InfiniteTimeSpan};

    public async Task<string> EnsureAsync(ReleaseAsset asset,IProgress<AssetTransferProgress>? progress=null,CancellationToken cancellationToken=default)
    {
        // The record that the catalog returns for this asset's URI must equal the asset passed in,
        // field by field. Changing the hash or size is enough to make it fail.
        if(catalog.Find(new Uri(catalog.Origin,asset.Path))!=asset)throw new InvalidDataException("O recurso não pertence à distribuição autenticada.");
        return await EnsureObjectAsync(asset,progress,cancellationToken);
    }

    public Task<string> EnsureLauncherAsync(IProgress<AssetTransferProgress>? progress=null,CancellationToken cancellationToken=default)
    {
        var update=catalog.Payload.Launcher ?? throw new InvalidDataException("Atualização assinada ausente.");
        // A synthetic asset built from the launcher entry. Its Essential flag is false.
        return EnsureObjectAsync(new ReleaseAsset(update.Path,update.Sha256,update.Bytes,false),progress,cancellationToken);
    }

    private async Task<string> EnsureObjectAsync(ReleaseAsset asset,IProgress<AssetTransferProgress>? progress,CancellationToken cancellationToken)
    {
        // Assets with the same hash share one gate, even when their paths differ. Gates are never
        // removed from the dictionary.
        var gate=locks.GetOrAdd(asset.Sha256,_=>new SemaphoreSlim(1,1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(root);
            var path=Path.Combine(root,asset.Sha256);
            // A file that is reused reports its full size with Reused set to true.
            if(await IsValidAsync(path,asset,cancellationToken)){progress?.Report(new(asset.Path,asset.Bytes,asset.Bytes,true));return path;}
            var temporary=path+"."+Guid.NewGuid().ToString("N")+".partial";
            try
            {
                var drive=new DriveInfo(Path.GetPathRoot(root)!);
                // Needs 64 MiB of headroom above the asset. A 100 MiB asset therefore needs at
                // least 164 MiB free.
                if(drive.AvailableFreeSpace<asset.Bytes+64L*1024*1024)throw new IOException("Não há espaço livre suficiente para preparar o arquivo com segurança.");
                using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(catalog.Origin,asset.Path));
                request.Headers.AcceptEncoding.ParseAdd("identity");
                using var headersDeadline=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                headersDeadline.CancelAfter(TimeSpan.FromSeconds(30));
                using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,headersDeadline.Token);
                // Turns off the 30-second header deadline so it does not cut off reading the body.
                headersDeadline.CancelAfter(Timeout.InfiniteTimeSpan);
                // Content-Length is compared only when the server sends it. The loop below
                // enforces the size in either case.
                if(response.StatusCode!=System.Net.HttpStatusCode.OK||response.RequestMessage?.RequestUri!=request.RequestUri||(response.Content.Headers.ContentLength is {} length&&length!=asset.Bytes))
                    throw new InvalidDataException("A resposta do download não corresponde ao recurso solicitado.");
                using var input=await response.Content.ReadAsStreamAsync(cancellationToken);
                using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,64*1024,FileOptions.Asynchronous|FileOptions.SequentialScan))
                using(var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buffer=new byte[64*1024];long received=0;int count;
                    progress?.Report(new(asset.Path,0,asset.Bytes,false));
                    // Each read is limited to 90 seconds. The TimeoutException this raises becomes
                    // an IOException in the catch below.
                    while((count=await input.ReadAsync(buffer,cancellationToken).AsTask().WaitAsync(TimeSpan.FromSeconds(90),cancellationToken))!=0)
                    {
                        if(received+count>asset.Bytes)throw new InvalidDataException("O download excedeu o tamanho declarado.");
                        await output.WriteAsync(buffer.AsMemory(0,count),cancellationToken);hash.AppendData(buffer,0,count);
                        received+=count;progress?.Report(new(asset.Path,received,asset.Bytes,false));
                    }
                    // The catalog hash must be lowercase hex to match, because the comparison is
                    // ordinal.
                    if(received!=asset.Bytes||Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant()!=asset.Sha256)
                        throw new InvalidDataException("A integridade do arquivo baixado não é válida.");
                    await output.FlushAsync(cancellationToken);
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Moves the file into place only after it has been verified and flushed.
                File.Move(temporary,path,true);
                return path;
            }
            catch(TimeoutException ex){throw new IOException("O download ficou sem progresso. Tente novamente.",ex);}
            finally{if(File.Exists(temporary))File.Delete(temporary);}
        }
        finally{gate.Release();}
    }

    private static async Task<bool> IsValidAsync(string path,ReleaseAsset asset,CancellationToken cancellationToken)
    {
        if(!File.Exists(path))return false;
        using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,64*1024,FileOptions.Asynchronous|FileOptions.SequentialScan);
        // The hash is computed only when the length already matches.
        return stream.Length==asset.Bytes&&Convert.ToHexString(await SHA256.HashDataAsync(stream,cancellationToken)).ToLowerInvariant()==asset.Sha256;
    }
}
