/*
 * Fetches the signed release list from the origin, checks it with ReleaseCatalog.Verify and,
 * unless a newer launcher is published, makes sure every essential asset is present in the local
 * cache before saving the list and its sequence number. PrepareAsync is the only way to build a
 * session. The session owns the HttpClient it creates, and the cache reuses that client, so
 * disposing the session ends all further downloads. PrepareLauncherUpdateAsync and EnsureAsync
 * work from the Catalog that PrepareAsync has checked.
 */
using System.IO.Compression;

namespace Elmeza.Launcher;

public sealed class ReleaseSession : IDisposable
{
    private readonly HttpClient http;
    private readonly RemoteAssetCache cache;
    private readonly string root;
    public ReleaseCatalog Catalog { get; }
    public PilotAssetStore Store { get; }
    public bool NeedsLauncherUpdate { get; private set; }
    private ReleaseSession(string root, ReleaseCatalog catalog, HttpClient http)
    { this.http=http; this.root=root; Catalog=catalog; cache=new RemoteAssetCache(Path.Combine(root,"objects"),catalog,http); Store=PilotAssetStore.FromRelease(root,catalog); }

    public static async Task<ReleaseSession> PrepareAsync(string root,Uri origin,string trustedPublicKey,IProgress<AssetTransferProgress> progress,CancellationToken cancellationToken,long installedLauncherSequence=0)
    {
        var http=RemoteAssetCache.CreateHttpClient();
        try
        {
            Directory.CreateDirectory(root);
            var sequencePath=Path.Combine(root,"highest-sequence");long minimum=0;
            // A missing record leaves minimum at 0. A record that exists but does not parse, or
            // holds a value below 1, stops startup instead of being ignored.
            if(File.Exists(sequencePath)&&(!long.TryParse(await File.ReadAllTextAsync(sequencePath,cancellationToken),out minimum)||minimum<1))
                throw new InvalidDataException("O registro da versão instalada não é válido.");
            using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(origin,"/launcher/current.json"));
            using var catalogTimeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            catalogTimeout.CancelAfter(TimeSpan.FromSeconds(30));
            using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,catalogTimeout.Token);
            // The handler does not follow redirects, so any status other than 200 fails here,
            // including a redirect. The response must also still belong to the exact URI that was
            // requested.
            if(response.StatusCode!=System.Net.HttpStatusCode.OK||response.RequestMessage?.RequestUri!=request.RequestUri)
                throw new InvalidDataException("Não foi possível consultar a distribuição oficial.");
            // CancelAfter resets the timer, so here and inside the loop each chunk starts a new
            // 90-second window. This limits a stalled stream, not the total download time.
            catalogTimeout.CancelAfter(TimeSpan.FromSeconds(90));
            using var input=await response.Content.ReadAsStreamAsync(catalogTimeout.Token);
            using var envelope=new MemoryStream();
            var buffer=new byte[32*1024];int count;
            while((count=await input.ReadAsync(buffer,catalogTimeout.Token))!=0)
            {
                catalogTimeout.CancelAfter(TimeSpan.FromSeconds(90));
                // The cap is checked before each write. At 4,190,000 bytes, a 32,768-byte chunk
                // would reach 4,222,768, which is over 4,194,304, so the read is rejected.
                if(envelope.Length+count>ReleaseCatalog.MaximumEnvelopeBytes)throw new InvalidDataException("O catálogo da distribuição excedeu o limite.");
                envelope.Write(buffer,0,count);
            }
            // The larger of the recorded sequence and the installed launcher sequence is passed to
            // Verify.
            var catalog=ReleaseCatalog.Verify(envelope.ToArray(),trustedPublicKey,origin,DateTimeOffset.UtcNow,Math.Max(minimum,installedLauncherSequence));
            var session=new ReleaseSession(root,catalog,http);
            try
            {
                // When Launcher is null, the lifted comparison gives null, which turns into false,
                // so no update is flagged.
                session.NeedsLauncherUpdate=catalog.Payload.Launcher?.Sequence>installedLauncherSequence;
                // Returns early without downloading any assets and without saving the list or its
                // sequence.
                if(session.NeedsLauncherUpdate)return session;
                var essential=catalog.Assets.Where(asset=>asset.Essential).ToArray();
                long complete=0,total=essential.Sum(asset=>asset.Bytes);
                foreach(var asset in essential)
                {
                    // The lambda captures complete, which is updated after each asset finishes, so
                    // progress counts across all essential assets. With assets of 100 and 200
                    // bytes, 50 bytes into the second one reports 150 of 300.
                    await session.cache.EnsureAsync(asset,new InlineProgress<AssetTransferProgress>(p=>progress?.Report(new(p.Path,complete+p.Received,total,p.Reused))),cancellationToken);
                    complete+=asset.Bytes;
                }
                // Runs only after every essential asset is in place. The list is written first and
                // the sequence second.
                await AtomicWriteAsync(Path.Combine(root,"current.signed.json"),envelope.ToArray(),cancellationToken);
                await AtomicWriteAsync(sequencePath,System.Text.Encoding.UTF8.GetBytes(catalog.Payload.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture)),cancellationToken);
                return session;
            }
            catch{session.Dispose();throw;}
        }
        catch{http.Dispose();throw;}
    }

    /// <summary>
    /// Accepts only URIs that the checked catalog lists, and downloads or reuses the matching
    /// cached object.
    /// </summary>
    public async Task EnsureAsync(Uri uri,CancellationToken cancellationToken)
    {
        var asset=Catalog.Find(uri) ?? throw new InvalidDataException("Recurso ausente da distribuição autenticada.");
        await cache.EnsureAsync(asset,cancellationToken: cancellationToken);
    }

    public async Task<string> PrepareLauncherUpdateAsync(IProgress<AssetTransferProgress> progress,CancellationToken cancellationToken)
    {
        var update=Catalog.Payload.Launcher ?? throw new InvalidDataException("Atualização assinada ausente.");
        var source=await cache.EnsureLauncherAsync(progress,cancellationToken);
        // The folder is named after the installer's SHA-256, so different installers never share a
        // target path.
        var directory=Path.Combine(root,"updates",update.Sha256);Directory.CreateDirectory(directory);
        var target=Path.Combine(directory,"Elmeza.Setup.exe");
        var temporary=target+"."+Guid.NewGuid().ToString("N")+".partial";
        try
        {
            using(var input=File.OpenRead(source))
            using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                await input.CopyToAsync(output,cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // The installer only appears at its target after the copy has fully finished.
            File.Move(temporary,target,true);
            // Writes the Zone.Identifier alternate data stream with ZoneId 3, which is the
            // Internet zone, and the source URL. This marks the installer as downloaded from the
            // Internet.
            await File.WriteAllTextAsync(target+":Zone.Identifier","[ZoneTransfer]\r\nZoneId=3\r\nHostUrl="+new Uri(Catalog.Origin,update.Path).AbsoluteUri+"\r\n",cancellationToken);
            return target;
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }

    /// <summary>
    /// Writes to a uniquely named partial file, then moves it over the target with overwrite.
    /// Readers therefore see either the old file or the complete new one. The finally block removes
    /// the partial file if the move never happened.
    /// </summary>
    private static async Task AtomicWriteAsync(string path,byte[] data,CancellationToken cancellationToken)
    {
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".partial";
        try{await File.WriteAllBytesAsync(temporary,data,cancellationToken);cancellationToken.ThrowIfCancellationRequested();File.Move(temporary,path,true);}
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }

    public void Dispose()=>http.Dispose();
}

/// <summary>
/// Calls the delegate directly on the reporting thread, with no posting to a synchronization
/// context.
/// </summary>
internal sealed class InlineProgress<T>(Action<T> receive) : IProgress<T>
{
    public void Report(T value)=>receive(value);
}

public sealed record AssetTransferProgress(string Path,long Received,long Total,bool Reused);
