/*
 * Tests DownloadManager against a local HTTP server that serves a random 300,000-byte payload.
 * Serve can answer a bare error status, honour an open-ended Range header, or cut the body after a
 * set number of bytes. Each test gets its own temporary cache directory. server.Ranges holds one
 * entry per request, so its count shows how many requests were made. The tests cover hash
 * checking, reuse from the cache, resuming after a cut, cleanup after a bad hash, and which
 * statuses are retried.
 */
using System.Net;
using System.Security.Cryptography;
using WELBETOR.UniversalInstaller.Core.Services;

namespace WELBETOR.UniversalInstaller.Core.Tests;

public sealed class DownloadManagerTests : IDisposable
{
    /// <summary>
    /// Three attempts with zero backoff let the retry test finish at once.
    /// </summary>
    private static readonly DownloadPolicy NoWait = new() { MaxAttempts = 3, InitialBackoff = TimeSpan.Zero };

    private readonly byte[] _payload = RandomNumberGenerator.GetBytes(300_000);
    private readonly string _cache = Directory.CreateTempSubdirectory("download-tests").FullName;

    /// <summary>
    /// Convert.ToHexString gives uppercase hex. The second request in the first test passes
    /// lowercase, so the hash comparison must ignore case.
    /// </summary>
    private string Sha256 => Convert.ToHexString(SHA256.HashData(_payload));

    /// <summary>Serves the payload honouring "bytes=N-"; a status other than 200 is answered bare.</summary>
    private async Task Serve(HttpListenerContext context, int status = 200, int? cutAfter = null)
    {
        var response = context.Response;
        if (status != 200)
        {
            response.StatusCode = status;
            return;
        }

        var start = 0;
        if (context.Request.Headers["Range"] is { } range)
        {
            // "bytes=100000-" gives start 100000. Only an open-ended range of this form parses.
            start = int.Parse(range["bytes=".Length..].TrimEnd('-'));
            response.StatusCode = (int)HttpStatusCode.PartialContent;
            response.Headers["Content-Range"] = $"bytes {start}-{_payload.Length - 1}/{_payload.Length}";
        }

        // The full remaining length is advertised even when the body is cut. With cutAfter 100000
        // and start 0, only 100,000 of 300,000 announced bytes are written.
        response.ContentLength64 = _payload.Length - start;
        var count = Math.Min(cutAfter ?? int.MaxValue, _payload.Length - start);
        await response.OutputStream.WriteAsync(_payload.AsMemory(start, count));
        if (cutAfter is not null)
        {
            await response.OutputStream.FlushAsync();
            // Flushing first makes sure the partial bytes are sent before the exception ends the
            // handler.
            throw new IOException("connection cut by the test");
        }
    }

    private DownloadManager Manager() => new(HttpTransport.CreateClient(), _cache, NoWait);

    [Fact]
    public async Task Download_LandsVerifiedAndIsReusedWithoutRequest()
    {
        using var server = new LocalHttpServer(context => Serve(context));
        using var manager = Manager();

        var path = await manager.EnsurePayloadAsync(server.BaseUrl + "setup.msi", Sha256, _payload.Length, null);
        var again = await manager.EnsurePayloadAsync(server.BaseUrl + "setup.msi", Sha256.ToLowerInvariant(), _payload.Length, null);

        Assert.Equal(Path.Combine(_cache, "setup.msi"), path);
        Assert.Equal(path, again);
        Assert.Equal(_payload, File.ReadAllBytes(path));
        // One recorded request for two calls shows that the second call came from the cache.
        Assert.Single(server.Ranges);

        // A signed link's query is no part of the cache name, so the cached payload is still reused.
        var signed = await manager.EnsurePayloadAsync(server.BaseUrl + "setup.msi?expires=1765000000&sig=abc", Sha256, _payload.Length, null);
        Assert.Equal(path, signed);
        Assert.Single(server.Ranges);
    }

    [Fact]
    public async Task Download_ResumesFromBytesOnDiskAfterCut()
    {
        var requests = 0;
        using var server = new LocalHttpServer(context =>
            Serve(context, cutAfter: Interlocked.Increment(ref requests) == 1 ? 100_000 : null));
        using var manager = Manager();

        var path = await manager.EnsurePayloadAsync(server.BaseUrl + "setup.exe", Sha256, _payload.Length, null);

        Assert.Equal(_payload, File.ReadAllBytes(path));
        Assert.Equal(2, server.Ranges.Count);
        Assert.Null(server.Ranges[0]);
        Assert.StartsWith("bytes=", server.Ranges[1]);
        // The first request sends no Range header. The retry asks for a nonzero offset, so it
        // resumes from the bytes on disk instead of starting again.
        Assert.NotEqual("bytes=0-", server.Ranges[1]);
    }

    [Fact]
    public async Task Download_WrongHashThrowsAndLeavesNoFile()
    {
        using var server = new LocalHttpServer(context => Serve(context));
        using var manager = Manager();

        await Assert.ThrowsAsync<PayloadIntegrityException>(() =>
            manager.EnsurePayloadAsync(server.BaseUrl + "setup.msi", new string('a', 64), _payload.Length, null));

        // Neither a partial file nor the rejected payload is left in the cache.
        Assert.Empty(Directory.EnumerateFiles(_cache));
    }

    [Fact]
    public async Task Download_FailsAtOnceOn404AndRetries503()
    {
        using var missing = new LocalHttpServer(context => Serve(context, status: 404));
        using var manager = Manager();
        var error = await Assert.ThrowsAsync<PayloadDownloadException>(() =>
            manager.EnsurePayloadAsync(missing.BaseUrl + "gone.msi", Sha256, _payload.Length, null));
        // A 404 is treated as final: one attempt and one request, despite MaxAttempts being 3.
        Assert.Equal(1, error.Attempts);
        Assert.Single(missing.Ranges);

        var requests = 0;
        using var busy = new LocalHttpServer(context =>
            Serve(context, status: Interlocked.Increment(ref requests) == 1 ? 503 : 200));
        var path = await manager.EnsurePayloadAsync(busy.BaseUrl + "later.msi", Sha256, _payload.Length, null);
        Assert.Equal(_payload, File.ReadAllBytes(path));
        Assert.Equal(2, busy.Ranges.Count);
    }

    public void Dispose() => Directory.Delete(_cache, recursive: true);
}
