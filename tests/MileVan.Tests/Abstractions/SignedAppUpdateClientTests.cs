/*
 * Checks that an update client, fetching only through a handler that serves an in-memory map of
 * URLs to bytes, accepts a manifest signed with a fresh P-256 key and the installer whose SHA-256
 * that manifest lists. It refuses a manifest whose payload changed after signing, and an installer
 * whose bytes changed after the manifest was read. Any URL missing from the map answers 404, so
 * the test decides every response.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SydeTor.Abstractions.Packaging;

namespace MileVan.Tests.Abstractions;

public sealed class SignedAppUpdateClientTests
{
    /// <summary>
    /// Looks up the full request URI string in the same dictionary the test holds, so an entry
    /// replaced later changes what the next request gets.
    /// </summary>
    private sealed class Files(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.ToString(), out var bytes)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task Signed_manifest_and_matching_installer_are_accepted_and_tampering_is_refused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var installer = Encoding.UTF8.GetBytes("echo install");
        var payload = JsonSerializer.SerializeToUtf8Bytes(new SignedAppReleaseManifest("MileVan", "stable",
            new SignedAppReleaseAsset("2.1.0", "https://example.test/app.zip", new string('a', 64),
                "https://example.test/install.sh", Convert.ToHexString(SHA256.HashData(installer)))), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The signature is always made over the original payload, not over the given bytes, so the
        // tampered envelope pairs changed bytes with a signature that no longer matches them.
        byte[] Envelope(byte[] signed) => JsonSerializer.SerializeToUtf8Bytes(new
        {
            payload = Convert.ToBase64String(signed), signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256)),
        });
        var tampered = (byte[])payload.Clone();
        // Flipping one bit of the third-to-last byte is enough to break the signature check.
        tampered[^3] ^= 1;
        var files = new Dictionary<string, byte[]>
        {
            ["https://example.test/latest.json"] = Envelope(payload),
            ["https://example.test/tampered.json"] = Envelope(tampered),
            ["https://example.test/install.sh"] = installer,
        };
        var client = new SignedAppUpdateClient(new HttpClient(new Files(files)), "MileVan", "stable", key.ExportSubjectPublicKeyInfoPem(), SignedAppReleasePlatform.Mac);

        var manifest = await client.ReadAsync(new Uri("https://example.test/latest.json"));
        // The manifest's version is 2.1.0: it is newer than 2.0.9 but not newer than itself.
        Assert.True(client.IsNewer(manifest, "2.0.9"));
        Assert.False(client.IsNewer(manifest, "2.1.0"));
        Assert.Equal(installer, await client.ReadInstallerAsync(manifest));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.ReadAsync(new Uri("https://example.test/tampered.json")));
        // The manifest read earlier still lists the old installer's hash, so this different
        // content must be refused.
        files["https://example.test/install.sh"] = Encoding.UTF8.GetBytes("echo other");
        await Assert.ThrowsAsync<InvalidDataException>(() => client.ReadInstallerAsync(manifest));
    }
}
