using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Abstractions.Packaging;

/// <summary>The desktop platforms a signed release carries an asset for.</summary>
public enum SignedAppReleasePlatform
{
    Mac,
    Windows,
}

/// <summary>
/// One platform's release: its version, the app download and its SHA-256, and the installer script that applies it
/// with the script's SHA-256.
/// </summary>
public sealed record SignedAppReleaseAsset(string Version, string DownloadUrl, string Sha256, string InstallerUrl, string InstallerSha256);

/// <summary>
/// A release manifest whose signature was checked: the product and channel it is for and each platform's asset.
/// </summary>
public sealed record SignedAppReleaseManifest(string Product, string Channel, SignedAppReleaseAsset Mac, SignedAppReleaseAsset? Windows = null)
{
    /// <summary>The asset of <paramref name="platform"/>, or null when the release has none.</summary>
    public SignedAppReleaseAsset? For(SignedAppReleasePlatform platform) =>
        platform == SignedAppReleasePlatform.Mac ? Mac : Windows;
}

/// <summary>An update ready to install: the checked asset of this platform.</summary>
public sealed record SignedAppUpdatePlan(SignedAppReleasePlatform Platform, SignedAppReleaseAsset Asset);

/// <summary>
/// Reads a product's signed release manifest and its installer. The manifest is JSON holding <c>payload</c> (the
/// release, as base64 JSON) and <c>signature</c> (base64 ECDSA P-256 SHA-256 over the payload bytes); a manifest whose
/// signature does not verify under the product's public key, or that names another product or channel, is refused,
/// and so is an installer whose bytes do not match the hash the manifest signs.
/// </summary>
public sealed class SignedAppUpdateClient(HttpClient http, string product, string channel, string publicKeyPem, SignedAppReleasePlatform platform)
{
    private const int MaxManifestBytes = 256 * 1024;
    private const int MaxInstallerBytes = 4 * 1024 * 1024;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The manifest at <paramref name="url"/>, once its signature and product are checked.</summary>
    public async Task<SignedAppReleaseManifest> ReadAsync(Uri url, CancellationToken ct = default)
    {
        var bytes = await ReadBoundedAsync(url, MaxManifestBytes, ct).ConfigureAwait(false);
        var envelope = JsonSerializer.Deserialize<Envelope>(bytes, Json)
            ?? throw new InvalidDataException("The release manifest is empty.");
        byte[] payload, signature;
        try
        {
            payload = Convert.FromBase64String(envelope.Payload ?? "");
            signature = Convert.FromBase64String(envelope.Signature ?? "");
        }
        catch (FormatException)
        {
            throw new InvalidDataException("The release manifest is not signed.");
        }
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        if (payload.Length == 0 || !(key.VerifyData(payload, signature, HashAlgorithmName.SHA256)
            || key.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)))
            throw new InvalidDataException("The release manifest's signature does not verify.");
        var manifest = JsonSerializer.Deserialize<SignedAppReleaseManifest>(payload, Json)
            ?? throw new InvalidDataException("The release manifest is empty.");
        if (!string.Equals(manifest.Product, product, StringComparison.Ordinal)
            || !string.Equals(manifest.Channel, channel, StringComparison.Ordinal))
            throw new InvalidDataException($"The release manifest is for {manifest.Product} ({manifest.Channel}), not {product} ({channel}).");
        return manifest;
    }

    /// <summary>Whether the manifest's release for this platform is newer than <paramref name="currentVersion"/>.</summary>
    public bool IsNewer(SignedAppReleaseManifest manifest, string currentVersion) =>
        manifest.For(platform) is { } asset && ParseVersion(asset.Version) is { } offered
        && offered > (ParseVersion(currentVersion) ?? new Version(0, 0));

    /// <summary>The plan of this platform's asset: https addresses and SHA-256 hashes, or an error.</summary>
    public SignedAppUpdatePlan Validate(SignedAppReleaseManifest manifest)
    {
        var asset = manifest.For(platform) ?? throw new InvalidDataException($"The release has no {platform} build.");
        if (ParseVersion(asset.Version) is null)
            throw new InvalidDataException($"The release version '{asset.Version}' is not a version.");
        if (!IsHttps(asset.DownloadUrl) || !IsHttps(asset.InstallerUrl))
            throw new InvalidDataException("The release is not served over https.");
        if (!IsSha256(asset.Sha256) || !IsSha256(asset.InstallerSha256))
            throw new InvalidDataException("The release does not carry SHA-256 hashes.");
        return new SignedAppUpdatePlan(platform, asset);
    }

    /// <summary>The installer script of this platform's release, once its bytes match the signed hash.</summary>
    public async Task<byte[]> ReadInstallerAsync(SignedAppReleaseManifest manifest, CancellationToken ct = default)
    {
        var asset = Validate(manifest).Asset;
        var bytes = await ReadBoundedAsync(new Uri(asset.InstallerUrl), MaxInstallerBytes, ct).ConfigureAwait(false);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), asset.InstallerSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The installer does not match the release's signed hash.");
        return bytes;
    }

    private async Task<byte[]> ReadBoundedAsync(Uri url, int limit, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > limit)
                throw new InvalidDataException($"{url} is larger than {limit} bytes.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    private static Version? ParseVersion(string? text)
    {
        var core = (text ?? "").Trim().TrimStart('v', 'V').Split('-', '+')[0];
        return Version.TryParse(core.Contains('.') ? core : core + ".0", out var version) ? version : null;
    }

    private static bool IsHttps(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    private static bool IsSha256(string? hash) =>
        hash is { Length: 64 } && hash.All(Uri.IsHexDigit);

    private sealed record Envelope(
        [property: JsonPropertyName("payload")] string? Payload,
        [property: JsonPropertyName("signature")] string? Signature);
}
