using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using MileVan.Tests.Hosting;
using SydeTor.Secrets;

namespace MileVan.Tests.Secrets;

public class SqliteSecretVaultTests
{
    private static SqliteSecretVault Open(string root, IOsKeyStore keyStore, bool requireEncryption = false)
    {
        ISecretProtector protector = new EnvelopeSecretProtector(keyStore, NullLogger<EnvelopeSecretProtector>.Instance);
        if (requireEncryption) protector = new EncryptionRequiredSecretProtector(protector);
        return new SqliteSecretVault(Path.Combine(root, "secrets.db"), protector, NullLogger<SqliteSecretVault>.Instance);
    }

    [Fact]
    public async Task Stores_lists_conditionally_writes_and_deletes_encrypted_secrets()
    {
        using var profile = new TempProfile();
        var root = profile.Paths.RootDirectory;
        var vault = Open(root, new FileKeyStore(root));

        var entry = await vault.SetAsync(new SecretWriteRequest { Name = "gh-token", Value = "ghp_SuperSecretValue123", Username = "ann@example.com" });
        Assert.True(entry.IsEncrypted);
        Assert.Equal("a***@example.com", entry.UsernameHint);
        Assert.False(await vault.TryCreateAsync(new SecretWriteRequest { Name = "GH-TOKEN", Value = "other" }));
        Assert.Equal("gh-token", Assert.Single(await vault.ListAsync()).Name);

        Assert.True(await vault.TrySetAsync(new SecretWriteRequest { Name = "gh-token", Value = "ghp_NewValue456" }, entry));
        Assert.False(await vault.TrySetAsync(new SecretWriteRequest { Name = "gh-token", Value = "stale" }, entry));
        Assert.False(await vault.TryDeleteAsync(entry));

        var reopened = Open(root, new FileKeyStore(root));
        Assert.Equal("ghp_NewValue456", await reopened.GetValueAsync("gh-token"));
        var bytes = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(root, "secrets.db")));
        Assert.DoesNotContain("ghp_NewValue456", bytes);
        Assert.DoesNotContain("ann@example.com", bytes);
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(root, "keystore.key")));

        Assert.True(await reopened.TryDeleteAsync((await reopened.GetEntryAsync("gh-token"))!));
        Assert.False(await reopened.HasAsync("gh-token"));
        Assert.False(await reopened.DeleteAsync("gh-token"));
    }

    [Fact]
    public async Task A_value_read_for_use_records_the_credentials_last_use()
    {
        using var profile = new TempProfile();
        var root = profile.Paths.RootDirectory;
        var vault = Open(root, new FileKeyStore(root));
        await vault.SetAsync(new SecretWriteRequest { Name = "api", Value = "v" });
        Assert.Null(Assert.Single(await vault.ListAsync()).LastUsedUtc);

        Assert.Equal("v", await vault.GetValueAsync("api"));
        Assert.NotNull(Assert.Single(await Open(root, new FileKeyStore(root)).ListAsync()).LastUsedUtc);
    }

    [Fact]
    public async Task Without_a_key_store_values_carry_a_plaintext_marker_or_are_refused_where_encryption_is_required()
    {
        using var profile = new TempProfile();
        var root = profile.Paths.RootDirectory;

        var entry = await Open(root, new NoOpKeyStore()).SetAsync(new SecretWriteRequest { Name = "plain", Value = "v" });
        Assert.False(entry.IsEncrypted);
        Assert.Equal("v", await Open(root, new NoOpKeyStore()).GetValueAsync("plain"));

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Open(root, new NoOpKeyStore(), requireEncryption: true).SetAsync(new SecretWriteRequest { Name = "x", Value = "v" }));
        Assert.False(await Open(root, new NoOpKeyStore()).HasAsync("x"));
    }
    [Fact]
    public void A_tampered_value_or_a_replaced_key_file_is_refused_and_a_broken_key_file_disables_encryption()
    {
        using var profile = new TempProfile();
        var root = profile.Paths.RootDirectory;
        var protector = new EnvelopeSecretProtector(new FileKeyStore(root), NullLogger<EnvelopeSecretProtector>.Instance);
        var sealedValue = protector.Protect("value");
        var bytes = Convert.FromBase64String(sealedValue[EnvelopeSecretProtector.EncryptedPrefix.Length..]);
        bytes[^1] ^= 1;

        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => protector.Unprotect(EnvelopeSecretProtector.EncryptedPrefix + Convert.ToBase64String(bytes)));
        File.Delete(Path.Combine(root, "keystore.key"));
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() =>
            new EnvelopeSecretProtector(new FileKeyStore(root), NullLogger<EnvelopeSecretProtector>.Instance).Unprotect(sealedValue));
        File.WriteAllText(Path.Combine(root, "keystore.key"), "short");
        Assert.False(new FileKeyStore(root).IsAvailable);
    }
}
