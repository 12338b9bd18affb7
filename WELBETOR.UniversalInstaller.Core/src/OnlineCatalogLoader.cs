/*
 * Fetches a catalog over HTTP, fetches its detached signature from the same address plus ".sig",
 * verifies the bytes with RSA, SHA-256 and PKCS#1 v1.5 padding against a public key given as XML,
 * then deserializes with the shared options. When signatures are required, any failure to fetch
 * the signature aborts the load; otherwise the catalog loads unsigned, but a fetched signature
 * must still verify.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace WELBETOR.UniversalInstaller.Core.Services;

using WELBETOR.UniversalInstaller.Core.Models;

public sealed class OnlineCatalogLoader(HttpClient httpClient, ISignatureVerifier signatureVerifier,
    bool requireSignature = true) : ICatalogLoader
{
    private readonly HttpClient _httpClient = httpClient;
    private readonly ISignatureVerifier _signatureVerifier = signatureVerifier;
    private readonly bool _requireSignature = requireSignature;

    public async Task<Catalog> LoadAsync(string source, CancellationToken cancellationToken = default)
    {
        // Failures fetching the catalog itself propagate unchanged.
        var catalogBytes = await _httpClient.GetByteArrayAsync(source, cancellationToken);
        // Appended to the full URL, so "…/c.json?v=1" yields "…/c.json?v=1.sig".
        var signatureUri = source + ".sig";
        byte[]? signature = null;
        try
        {
            signature = await _httpClient.GetByteArrayAsync(signatureUri, cancellationToken);
        }
        catch (Exception ex) when (_requireSignature)
        {
            // The fetch error is kept as the inner exception.
            throw new InvalidOperationException(
                $"Online catalog '{source}' has no retrievable signature ('{signatureUri}'). " +
                "Refusing to trust an unsigned online catalog.", ex);
        }
        catch
        {
        }

        // Reaching here with no signature means the fetch failed in optional mode.
        if (signature is null)
        {
            if (_requireSignature)
                throw new InvalidOperationException(
                    $"Online catalog '{source}' is missing its detached signature. " +
                    "Refusing to trust an unsigned online catalog.");
        }
        else if (!_signatureVerifier.Verify(catalogBytes, signature))
        {
            throw new InvalidOperationException("Catalog signature verification failed.");
        }

        return JsonSerializer.Deserialize<Catalog>(catalogBytes, JsonOptions.Default)
               ?? throw new InvalidOperationException("Online catalog is empty.");
    }
}

public sealed class EmbeddedSignatureVerifier : ISignatureVerifier
{
    private readonly RSA _rsa;

    /// <summary>
    /// The verifier holds one RSA public key, imported from its XML form.
    /// </summary>
    public EmbeddedSignatureVerifier(string publicKeyXml)
    {
        _rsa = RSA.Create();
        _rsa.FromXmlString(publicKeyXml);
    }

    /// <summary>
    /// Returns false for a mismatched signature rather than throwing.
    /// </summary>
    public bool Verify(byte[] data, byte[] signature) =>
        _rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
}
