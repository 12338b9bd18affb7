/*
 * Loads a catalog from a local JSON file and checks a detached signature read from the same path
 * plus ".sig" before deserializing with the shared options. Signatures are required by default;
 * when they are optional, an unsigned file loads, and a present signature is still checked
 * whenever a verifier exists.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace WELBETOR.UniversalInstaller.Core.Services;

using WELBETOR.UniversalInstaller.Core.Models;

public sealed class FileCatalogLoader : ICatalogLoader
{
    private readonly ISignatureVerifier? _signatureVerifier;
    private readonly bool _requireSignature;

    public FileCatalogLoader(ISignatureVerifier? signatureVerifier = null, bool requireSignature = true)
    {
        // Rejecting this pairing means required mode always has a verifier available.
        if (requireSignature && signatureVerifier is null)
            throw new ArgumentException(
                "A signature verifier is required when requireSignature is true. " +
                "Pass requireSignature: false only for catalogs trusted outside the installer.",
                nameof(signatureVerifier));

        _signatureVerifier = signatureVerifier;
        _requireSignature = requireSignature;
    }

    public async Task<Catalog> LoadAsync(string source, CancellationToken cancellationToken = default)
    {
        // The exact bytes that are verified are the ones deserialized, so nothing can change
        // between the check and the parse.
        var bytes = await File.ReadAllBytesAsync(source, cancellationToken);
        var signaturePath = source + ".sig";
        var signature = File.Exists(signaturePath) ? await File.ReadAllBytesAsync(signaturePath, cancellationToken) : null;

        if (signature is null)
        {
            if (_requireSignature)
                throw new InvalidOperationException(
                    $"Catalog '{source}' has no detached signature ('{signaturePath}'). " +
                    "Refusing to trust an unsigned catalog.");
        }
        else if (_signatureVerifier is not null && !_signatureVerifier.Verify(bytes, signature))
        {
            // A signature that is present but fails verification is rejected even when signatures
            // are optional; with no verifier configured, it is not checked.
            throw new InvalidOperationException(
                $"Catalog signature verification failed for '{source}' ('{signaturePath}'). " +
                "Re-sign the catalog after every edit (build/Publish-Catalog.ps1).");
        }

        // A JSON literal null deserializes to null and is reported as empty; malformed JSON makes
        // the serializer throw.
        return JsonSerializer.Deserialize<Catalog>(bytes, JsonOptions.Default)
               ?? throw new InvalidOperationException($"Catalog file '{source}' is empty.");
    }
}
