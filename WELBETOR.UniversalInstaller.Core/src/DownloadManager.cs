/*
 * Downloads catalog payloads into a cache directory. A cached file whose hash matches is reused;
 * otherwise the bytes stream into a ".part" file that survives failed attempts. EnsurePayloadAsync
 * picks the cache and part paths, drops part files left for other hashes or sizes, and hands off
 * to TransferAsync, which retries with exponential backoff. Each attempt in TryTransferOnceAsync
 * asks for the range after the bytes already on disk, appends or restarts depending on the reply,
 * and truncates back to the counted bytes on a transient error. Only a complete file whose hash
 * matches is moved onto the cache path.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace WELBETOR.UniversalInstaller.Core.Services;

/// <summary>Retry/timeout/backoff policy for payload transfers.</summary>
public sealed record DownloadPolicy
{
    /// <summary>Total attempts including the first.</summary>
    public int MaxAttempts { get; init; } = 5;

    /// <summary>
    /// Delay before the second attempt, doubled for each later attempt and capped by MaxBackoff;
    /// zero or less turns backoff off.
    /// </summary>
    public TimeSpan InitialBackoff { get; init; } = TimeSpan.FromSeconds(2);

    public TimeSpan MaxBackoff { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Longest gap allowed between two reads of the response body before the attempt is abandoned
    /// and retried; zero or less disables it.
    /// </summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Limit on one whole attempt, headers and body together; zero or less disables it.
    /// </summary>
    public TimeSpan AttemptTimeout { get; init; } = TimeSpan.FromHours(2);

    public static DownloadPolicy Default { get; } = new();
}

/// <summary>Resumable, verified payload downloads: cached payloads are reused, interrupted transfers resume from the verified byte count.</summary>
public sealed class DownloadManager : IDownloadManager, IDisposable
{
    /// <summary>
    /// Size of the read buffer (81,920 bytes); progress is reported after each chunk is written.
    /// </summary>
    private const int BufferSize = 80 * 1024;

    private readonly HttpClient _httpClient;
    private readonly string _cacheDirectory;
    private readonly DownloadPolicy _policy;
    /// <summary>
    /// Receives retry and give-up messages; null silences them.
    /// </summary>
    private readonly Action<string>? _log;

    public DownloadManager(HttpClient httpClient, string cacheDirectory, DownloadPolicy? policy = null,
        Action<string>? log = null)
    {
        _httpClient = httpClient;
        _cacheDirectory = cacheDirectory;
        _policy = policy ?? DownloadPolicy.Default;
        _log = log;

        // Creates the cache folder up front so that later file enumeration and writes have a
        // directory to work in.
        Directory.CreateDirectory(_cacheDirectory);
    }

    /// <summary>
    /// Returns the path of a payload whose hash was checked; expectedSize names the part file and,
    /// when positive, is the progress total.
    /// </summary>
    public async Task<string> EnsurePayloadAsync(string payloadUrl, string sha256, long expectedSize,
        IProgress<double>? progress, CancellationToken cancellationToken = default)
    {
        var localPath = CachePathFor(payloadUrl);

        if (File.Exists(localPath))
        {
            // A matching cached copy returns at once with progress 1.0; a mismatching one is
            // deleted so the transfer writes a fresh file.
            if (await PayloadHash.MatchesAsync(localPath, sha256, cancellationToken))
            {
                progress?.Report(1.0);
                return localPath;
            }

            File.Delete(localPath);
        }

        // The part file is keyed by hash and size, and every other part file for the same name is
        // removed, so only a transfer for this exact payload can be resumed.
        var partPath = PartPathFor(localPath, sha256, expectedSize);
        DeleteStaleParts(localPath, keep: partPath);

        await TransferAsync(payloadUrl, partPath, localPath, sha256, expectedSize, progress, cancellationToken);
        return localPath;
    }

    /// <summary>
    /// Uses only the last URL path segment, unescaped, as the file name; the query and fragment of a
    /// signed link are left out. Escaped separators such as "%2F" are stripped by the second
    /// GetFileName, and the parent check rejects anything that still resolves outside the cache.
    /// </summary>
    private string CachePathFor(string payloadUrl)
    {
        var urlPath = Uri.TryCreate(payloadUrl, UriKind.Absolute, out var uri) ? uri.AbsolutePath : payloadUrl;
        var fileName = Path.GetFileName(Uri.UnescapeDataString(Path.GetFileName(urlPath) ?? "payload.bin"));
        // A URL ending in "/" gives an empty name, which falls back to "payload.bin", as do "."
        // and "..".
        if (string.IsNullOrEmpty(fileName) || fileName is "." or "..")
        {
            fileName = "payload.bin";
        }

        var localPath = Path.Combine(_cacheDirectory, fileName);
        // Both sides are full paths with no trailing separator and are compared ordinally, so the
        // file must sit directly in the cache folder, not in a subfolder.
        var cacheRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_cacheDirectory));
        var parent = Path.GetDirectoryName(Path.GetFullPath(localPath));
        if (parent is null || !string.Equals(Path.TrimEndingDirectorySeparator(parent), cacheRoot, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Payload URL '{payloadUrl}' does not name a file in the download cache.");
        }

        return localPath;
    }

    private async Task TransferAsync(string url, string partPath, string localPath, string sha256, long expectedSize,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // One reporter serves all attempts, so its high-water mark keeps progress from moving
        // backward when an attempt restarts from zero.
        var report = CreateReporter(progress);
        Exception? lastError = null;

        // With the defaults this makes five attempts, waiting about 2, 4, 8 and 16 seconds between
        // them.
        for (var attempt = 1; attempt <= _policy.MaxAttempts; attempt++)
        {
            if (attempt > 1)
            {
                var backoff = BackoffFor(attempt);
                _log?.Invoke(
                    $"Download: attempt {attempt}/{_policy.MaxAttempts} for '{url}' resuming at {BytesOnDisk(partPath)} bytes after: {lastError?.Message}");
                if (backoff > TimeSpan.Zero)
                {
                    await Task.Delay(backoff, cancellationToken);
                }
            }

            // Transient failures come back as a retry result; a non-retryable status or any other
            // exception propagates and ends the loop at once.
            var result = await TryTransferOnceAsync(url, partPath, expectedSize, report, cancellationToken);
            if (result.Completed)
            {
                // A hash mismatch is not retried: the part file is deleted so that the next call
                // downloads from zero.
                if (!await PayloadHash.MatchesAsync(partPath, sha256, cancellationToken))
                {
                    DeleteQuietly(partPath);
                    throw new PayloadIntegrityException(url);
                }

                // overwrite: true replaces any file already at the cache path.
                File.Move(partPath, localPath, overwrite: true);
                progress?.Report(1.0);
                return;
            }

            lastError = result.Error;
        }

        // The part file is kept, so a later call with the same hash and size resumes it.
        _log?.Invoke($"Download: giving up on '{url}' after {_policy.MaxAttempts} attempts; {BytesOnDisk(partPath)} bytes kept for a later resume");
        // If MaxAttempts is zero or less, the loop never runs and this is thrown with no inner
        // exception.
        throw new PayloadDownloadException(url, _policy.MaxAttempts, lastError);
    }

    private async Task<TransferResult> TryTransferOnceAsync(string url, string partPath, long expectedSize,
        Action<long, long> report, CancellationToken cancellationToken)
    {
        // safeBytes counts the bytes known to be good; it starts at the part file's length and is
        // what the file is truncated back to after a failure.
        var safeBytes = BytesOnDisk(partPath);
        Exception? failure = null;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (safeBytes > 0)
            {
                // Open-ended range: with 1,000 bytes on disk the request asks for "bytes=1000-".
                request.Headers.Range = new RangeHeaderValue(safeBytes, to: null);
            }

            // Linked to the caller's token so that either caller cancellation or the attempt
            // timeout stops the request; IsTransient tells the two apart by checking the caller's
            // token.
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (_policy.AttemptTimeout > TimeSpan.Zero)
            {
                attemptCts.CancelAfter(_policy.AttemptTimeout);
            }

            // ResponseHeadersRead lets the body be streamed to disk rather than buffered in
            // memory.
            using var response = await _httpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, attemptCts.Token).ConfigureAwait(false);

            // 416 means the stored offset no longer fits the server's file, so the part file is
            // dropped and the next attempt starts from zero.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                DeleteQuietly(partPath);
                safeBytes = 0;
                failure = new IOException($"server rejected the resume range for '{url}' (416)");
                return TransferResult.Retry(failure);
            }

            if (!response.IsSuccessStatusCode)
            {
                var statusError = new HttpRequestException(
                    $"{(int)response.StatusCode} {response.ReasonPhrase} for '{url}'");
                // Statuses outside the retryable set end the download at once, reporting one
                // attempt.
                if (!IsRetryableStatus(response.StatusCode))
                {
                    throw new PayloadDownloadException(url, 1, statusError);
                }

                failure = statusError;
                return TransferResult.Retry(failure);
            }

            // Only a 206 reply continues the part file; a 200 reply to a range request carries the
            // whole body, so the file is recreated from zero.
            var resumed = safeBytes > 0 && response.StatusCode == HttpStatusCode.PartialContent;
            if (safeBytes > 0 && !resumed)
            {
                _log?.Invoke($"Download: '{url}' ignored the resume range; restarting from 0");
                safeBytes = 0;
            }

            // FileMode.Create truncates any existing part file; Append keeps the verified prefix.
            await using var fileStream = new FileStream(
                partPath, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
            await using var contentStream = await response.Content.ReadAsStreamAsync(attemptCts.Token).ConfigureAwait(false);

            var total = TotalBytesFor(response, safeBytes, expectedSize);
            var buffer = new byte[BufferSize];
            // CancelAfter is re-armed before every read, so this token measures only the time
            // since the last read.
            using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(attemptCts.Token);

            while (true)
            {
                if (_policy.IdleTimeout > TimeSpan.Zero)
                {
                    idleCts.CancelAfter(_policy.IdleTimeout);
                }

                var read = await contentStream.ReadAsync(buffer.AsMemory(), idleCts.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                // The write uses the attempt token, not the idle token, so slow disk writes do not
                // count as network idleness.
                await fileStream.WriteAsync(buffer.AsMemory(0, read), attemptCts.Token).ConfigureAwait(false);
                safeBytes += read;
                report(safeBytes, total);
            }

            // Example: total 10,000 with 6,000 received retries, and the next attempt resumes at
            // 6,000. When the total is unknown (0), any end of stream counts as complete and the
            // hash check decides.
            if (total > 0 && safeBytes < total)
            {
                failure = new IOException($"connection closed after {safeBytes} of {total} bytes for '{url}'");
                return TransferResult.Retry(failure);
            }

            return TransferResult.Done();
        }
        catch (Exception ex) when (IsTransient(ex, cancellationToken))
        {
            // Once the caller cancels, or for exception types outside the filter, the exception
            // propagates instead of being retried.
            failure = ex;
        }

        // Cuts off any bytes written past the last counted chunk, so the next Range offset matches
        // the file length.
        TruncateTo(partPath, safeBytes);
        return TransferResult.Retry(failure ?? new IOException($"transfer of '{url}' did not complete"));
    }

    /// <summary>
    /// Timeouts from the attempt or idle tokens surface as OperationCanceledException while the
    /// caller's token is unset, so they are retried.
    /// </summary>
    private static bool IsTransient(Exception ex, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        return ex is HttpRequestException or IOException or SocketException
            or OperationCanceledException or TimeoutException;
    }

    /// <summary>
    /// Retries 408, 429, 500, 502, 503 and 504; others, such as 404 or 403, fail at once.
    /// </summary>
    private static bool IsRetryableStatus(HttpStatusCode status) => status is
        HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
        or HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway
        or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;

    /// <summary>
    /// A 206 Content-Length covers only the remaining range, hence the sum: 4,000 on disk plus
    /// 6,000 gives 10,000. Zero means unknown, which turns off progress and the short-read check.
    /// </summary>
    private static long TotalBytesFor(HttpResponseMessage response, long alreadyOnDisk, long expectedSize)
    {
        if (expectedSize > 0)
        {
            return expectedSize;
        }

        return response.Content.Headers.ContentLength is { } contentLength ? alreadyOnDisk + contentLength : 0;
    }

    /// <summary>
    /// Drops reports when the total is unknown and passes on only rising fractions, clamped to 1.0.
    /// </summary>
    private static Action<long, long> CreateReporter(IProgress<double>? progress)
    {
        double last = 0;
        return (bytesOnDisk, total) =>
        {
            if (progress is null || total <= 0)
            {
                return;
            }

            var fraction = Math.Clamp(bytesOnDisk / (double)total, 0.0, 1.0);
            if (fraction <= last)
            {
                return;
            }

            last = fraction;
            progress.Report(fraction);
        };
    }

    /// <summary>
    /// Attempt n waits InitialBackoff × 2^(n−2), capped by MaxBackoff, plus up to 25% random
    /// jitter; for example, attempt 3 with the defaults waits 4 to 5 seconds.
    /// </summary>
    private TimeSpan BackoffFor(int attempt)
    {
        if (_policy.InitialBackoff <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        var baseSeconds = Math.Min(_policy.InitialBackoff.TotalSeconds * Math.Pow(2, attempt - 2), _policy.MaxBackoff.TotalSeconds);
        var jitter = baseSeconds * 0.25 * Random.Shared.NextDouble();
        return TimeSpan.FromSeconds(baseSeconds + jitter);
    }

    /// <summary>Stable across retries (no per-launch suffix). Hash prefix and size are in the name so a changed payload never resumes a stale transfer.</summary>
    private static string PartPathFor(string localPath, string sha256, long expectedSize)
    {
        // Example: "setup.exe" with size 1048576 gives "setup.exe.<16-character
        // prefix>.1048576.part".
        var hashPrefix = PayloadHash.IsVerifiable(sha256) ? sha256[..16].ToLowerInvariant() : "unverified";
        return $"{localPath}.{hashPrefix}.{expectedSize}.part";
    }

    private void DeleteStaleParts(string localPath, string keep)
    {
        var directory = Path.GetDirectoryName(localPath);
        if (string.IsNullOrEmpty(directory))
        {
            return;
        }

        // The pattern matches every part file for this payload name, whatever its hash or size.
        foreach (var candidate in Directory.EnumerateFiles(directory, Path.GetFileName(localPath) + ".*.part"))
        {
            if (!string.Equals(candidate, keep, StringComparison.Ordinal))
            {
                DeleteQuietly(candidate);
            }
        }
    }

    /// <summary>
    /// Only shortens the file; IO errors are swallowed so that cleanup never replaces the transfer
    /// error being reported.
    /// </summary>
    private static void TruncateTo(string path, long length)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
            if (stream.Length > length)
            {
                stream.SetLength(length);
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// IO errors are swallowed so that cleanup cannot mask the exception the caller is about to
    /// see.
    /// </summary>
    private static void DeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// A missing file counts as zero, so a fresh download sends no Range header.
    /// </summary>
    private static long BytesOnDisk(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    /// <summary>
    /// The manager takes ownership of the HttpClient it was given and disposes it.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// Outcome of one attempt: Completed means the body was fully read; otherwise Error holds the
    /// cause for logging and for the final exception.
    /// </summary>
    private readonly record struct TransferResult(bool Completed, Exception? Error)
    {
        public static TransferResult Done() => new(Completed: true, Error: null);

        public static TransferResult Retry(Exception error) => new(Completed: false, error);
    }
}

/// <summary>A payload could not be downloaded even after retries.</summary>
public sealed class PayloadDownloadException(string url, int attempts, Exception? innerException)
    : Exception(
        $"Failed to download '{url}' after {attempts} attempt(s): {innerException?.Message}", innerException)
{
    public string Url { get; } = url;

    /// <summary>
    /// 1 for a non-retryable status, otherwise the policy's MaxAttempts.
    /// </summary>
    public int Attempts { get; } = attempts;
}

/// <summary>A payload's bytes did not match the catalog hash.</summary>
public sealed class PayloadIntegrityException(string url) : InvalidOperationException($"Hash mismatch for downloaded payload: {url}")
{
    public string Url { get; } = url;
}
