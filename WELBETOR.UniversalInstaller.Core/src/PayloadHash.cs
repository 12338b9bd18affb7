using System.Security.Cryptography;

namespace WELBETOR.UniversalInstaller.Core.Services;

/// <summary>SHA-256 checks of downloaded payloads against the catalog's hash.</summary>
public static class PayloadHash
{
    /// <summary>True only for 64 hex characters, the only form a SHA-256 can be compared in.</summary>
    public static bool IsVerifiable(string? sha256) =>
        sha256 is { Length: 64 } && sha256.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Streams the file so large payloads are never held in memory. An unverifiable hash never
    /// matches, so a payload without a usable hash is refused rather than installed unchecked.
    /// </summary>
    public static async Task<bool> MatchesAsync(string path, string sha256, CancellationToken cancellationToken = default)
    {
        if (!IsVerifiable(sha256))
        {
            return false;
        }

        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return string.Equals(Convert.ToHexString(hash), sha256, StringComparison.OrdinalIgnoreCase);
    }
}
