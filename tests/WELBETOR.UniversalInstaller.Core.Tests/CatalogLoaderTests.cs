/*
 * Tests the file and online catalog loaders against a catalog signed with a fresh 2048-bit RSA
 * key. The verifier receives only the public half of that key. The signature sits beside the
 * catalog under the same name plus ".sig", either as a file or as a URL the local server answers.
 * The tests check that JSON with comments and trailing commas parses, and that a flipped bit or a
 * missing signature is refused. An unsigned catalog loads only when requireSignature is false.
 * Dispose frees the key and deletes the temporary directory.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using WELBETOR.UniversalInstaller.Core.Services;

namespace WELBETOR.UniversalInstaller.Core.Tests;

public sealed class CatalogLoaderTests : IDisposable
{
    /// <summary>
    /// The comment and trailing commas are deliberate, so the loader must accept both. The values
    /// here are the ones asserted in FileLoader_LoadsSignedCatalog.
    /// </summary>
    private const string CatalogJson = """
        {
          // hand-edited catalogs keep comments and trailing commas
          "catalogVersion": "2026.12",
          "baseUrl": "https://example.invalid/payloads/",
          "categories": [
            { "id": "cad", "displayName": "CAD", "components": [
              { "id": "Core3D", "displayName": "Core", "type": "msi", "required": true, "size": 1024,
                "payload": "core.msi", "sha256": "00", "dependencies": ["Viewer"],
                "installedCheck": { "type": "registry", "root": "HKLM", "key": "SOFTWARE\\X", "minVersion": "1.0" } },
            ] },
          ],
        }
        """;

    private readonly RSA _key = RSA.Create(2048);
    private readonly string _directory = Directory.CreateTempSubdirectory("catalog-tests").FullName;
    private readonly byte[] _bytes = Encoding.UTF8.GetBytes(CatalogJson);

    /// <summary>
    /// Only public parameters go into the XML, so the verifier can check signatures but never
    /// create them.
    /// </summary>
    private EmbeddedSignatureVerifier Verifier => new(_key.ToXmlString(includePrivateParameters: false));

    /// <summary>
    /// This signs with SHA-256 and PKCS#1 v1.5 padding. A verifier using any other scheme would
    /// reject these signatures.
    /// </summary>
    private byte[] Sign(byte[] data) => _key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    /// <summary>
    /// Every call writes to the same path and overwrites it. Passing null leaves any existing .sig
    /// untouched, so the unsigned case in the second test depends on the earlier File.Delete.
    /// </summary>
    private string WriteCatalog(byte[] bytes, byte[]? signature)
    {
        var path = Path.Combine(_directory, "catalog.json");
        File.WriteAllBytes(path, bytes);
        if (signature is not null) File.WriteAllBytes(path + ".sig", signature);
        return path;
    }

    [Fact]
    public async Task FileLoader_LoadsSignedCatalog()
    {
        var path = WriteCatalog(_bytes, Sign(_bytes));

        var catalog = await new FileCatalogLoader(Verifier).LoadAsync(path);

        Assert.Equal("2026.12", catalog.CatalogVersion);
        var component = Assert.Single(Assert.Single(catalog.Categories).Components);
        Assert.True(component.IsCoreApplication());
        Assert.Equal(1024, component.Size);
        Assert.Equal(["Viewer"], component.Dependencies);
        Assert.Equal("1.0", component.InstalledCheck!.MinVersion);
        // The JSON has no "replaces" key, yet Replaces comes back empty rather than null.
        Assert.Empty(component.Replaces);
    }

    [Fact]
    public async Task FileLoader_RefusesChangedByteAndMissingSignature()
    {
        var signature = Sign(_bytes);
        var changed = (byte[])_bytes.Clone();
        // Flipping one bit near the end keeps the length unchanged, so only the signature check
        // can catch the change.
        changed[^3] ^= 0x01;
        var path = WriteCatalog(changed, signature);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new FileCatalogLoader(Verifier).LoadAsync(path));

        File.Delete(path + ".sig");
        // A missing signature file fails with the same exception type as a bad signature.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new FileCatalogLoader(Verifier).LoadAsync(path));

        WriteCatalog(_bytes, null);
        // Here the catalog is loaded with requireSignature false and no verifier.
        var unsigned = await new FileCatalogLoader(requireSignature: false).LoadAsync(path);
        Assert.Equal("2026.12", unsigned.CatalogVersion);

        // Requiring a signature without a verifier is rejected when the loader is constructed, not
        // when it loads.
        Assert.Throws<ArgumentException>(() => new FileCatalogLoader(null, requireSignature: true));
    }

    [Fact]
    public async Task OnlineLoader_LoadsSignedCatalogAndRefusesTamperedOrUnsigned()
    {
        var catalogBody = _bytes;
        byte[]? signatureBody = Sign(_bytes);
        using var server = new LocalHttpServer(async context =>
        {
            // The handler reads the captured variables on every request. Reassigning them later in
            // the test changes what the server answers, and a null body becomes a 404.
            var body = context.Request.Url!.AbsolutePath.EndsWith(".sig") ? signatureBody : catalogBody;
            if (body is null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }

            await context.Response.OutputStream.WriteAsync(body);
        });
        var url = server.BaseUrl + "stable.json";
        using var client = HttpTransport.CreateClient();

        var catalog = await new OnlineCatalogLoader(client, Verifier).LoadAsync(url);
        Assert.Equal("CAD", Assert.Single(catalog.Categories).DisplayName);

        // A tampered body is served with the old, still valid signature.
        catalogBody = (byte[])_bytes.Clone();
        catalogBody[^3] ^= 0x01;
        await Assert.ThrowsAsync<InvalidOperationException>(() => new OnlineCatalogLoader(client, Verifier).LoadAsync(url));

        catalogBody = _bytes;
        signatureBody = null;
        await Assert.ThrowsAsync<InvalidOperationException>(() => new OnlineCatalogLoader(client, Verifier).LoadAsync(url));
        // With requireSignature false, a missing signature is accepted even though a verifier is
        // supplied.
        var unsigned = await new OnlineCatalogLoader(client, Verifier, requireSignature: false).LoadAsync(url);
        Assert.Equal("2026.12", unsigned.CatalogVersion);
    }

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_directory, recursive: true);
    }
}
