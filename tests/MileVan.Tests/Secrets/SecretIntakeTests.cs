using Microsoft.Extensions.Logging.Abstractions;
using MileVan.Hosting.Secrets;
using MileVan.Tests.Hosting;
using SydeTor.Secrets;

namespace MileVan.Tests.Secrets;

public class SecretIntakeTests
{
    internal static SqliteSecretVault Vault(TempProfile profile, IOsKeyStore? keyStore = null, bool requireEncryption = false)
    {
        ISecretProtector protector = new EnvelopeSecretProtector(keyStore ?? new FileKeyStore(profile.Paths.RootDirectory), NullLogger<EnvelopeSecretProtector>.Instance);
        if (requireEncryption) protector = new EncryptionRequiredSecretProtector(protector);
        return new SqliteSecretVault(profile.Paths.SecretsDbPath, protector, NullLogger<SqliteSecretVault>.Instance);
    }

    [Fact]
    public async Task Secret_command_stores_and_the_scrub_replaces_a_pasted_credential_with_its_reference()
    {
        using var profile = new TempProfile();
        var intake = new SecretIntake(Vault(profile));

        var saved = await intake.HandleCommandAsync("/secret --site api.example.com DB_Pass hunter2 two");
        Assert.True(saved.HandledAsCommand);
        Assert.Equal(["db_pass"], saved.StoredNames);
        Assert.Equal("hunter2 two", await intake.Vault.GetValueAsync("db_pass"));
        Assert.Equal("api.example.com", (await intake.Vault.GetEntryAsync("db_pass"))!.Site);
        Assert.Contains("db_pass  [password]  api.example.com", (await intake.HandleCommandAsync("/secrets")).Message);

        var scrubbed = await intake.ScrubAsync("deploy with ghp_abcdefghijklmnopqrstuvwxyz0123 please");
        Assert.Equal("deploy with {{secret:github-token}} please", scrubbed.Text);
        Assert.Equal("ghp_abcdefghijklmnopqrstuvwxyz0123", await intake.Vault.GetValueAsync("github-token"));
        Assert.Equal("Forgot github-token.", (await intake.HandleCommandAsync("/forget GitHub-Token")).Message);
    }

    [Fact]
    public async Task Scrub_files_a_bound_service_key_and_never_overwrites_when_told_not_to()
    {
        using var profile = new TempProfile();
        var binding = new SydeTor.Coding.Secrets.CredentialIntakeBinding("brave-search-api-key", ["Brave", "Brave Search"]);
        var intake = new SecretIntake(Vault(profile), bindings: [binding]);
        await intake.StoreAsync("openai-api-key", "sk-original00000000000000000");

        var outcome = await intake.ScrubAsync("my Brave Search key is BSAq7Xk29LmPz4Rt81VwYc and sk-pasted1111111111111111111", overwriteExisting: false);

        Assert.Equal("my Brave Search key is {{secret:brave-search-api-key}} and {{secret:openai-api-key-2}}", outcome.Text);
        Assert.Equal("sk-original00000000000000000", await intake.Vault.GetValueAsync("openai-api-key"));
        Assert.Equal(SecretIntakeOutcome.PassThrough("nothing here").Text, (await intake.ScrubAsync("nothing here")).Text);
    }

    [Fact]
    public async Task A_credential_the_vault_refuses_fails_the_message()
    {
        using var profile = new TempProfile();
        var intake = new SecretIntake(Vault(profile, new NoOpKeyStore(), requireEncryption: true));

        await Assert.ThrowsAsync<InvalidOperationException>(() => intake.ScrubAsync("token ghp_abcdefghijklmnopqrstuvwxyz0123"));
        Assert.Empty(await intake.Vault.ListAsync());
    }

    [Fact]
    public async Task Password_csv_import_files_each_login_and_counts_repeats_as_unchanged()
    {
        using var profile = new TempProfile();
        var importer = new PasswordCsvImporter(Vault(profile));
        var csv = "name,url,username,password,note\n" +
                  "GitHub,https://www.github.com/login,ann,\"p,w\"\"1\",\"two\nlines\"\n" +
                  "Nothing,https://example.org,bob,,\n";

        var first = await importer.ImportTextAsync(csv);
        var again = await importer.ImportTextAsync(csv);

        Assert.Equal((1, 1, "Chrome/Edge"), (first.Added, first.SkippedRows, first.DetectedFormat));
        Assert.Equal((0, 1), (again.Added, again.Unchanged));
        var login = await new SqliteSecretVault(profile.Paths.SecretsDbPath, new EnvelopeSecretProtector(new FileKeyStore(profile.Paths.RootDirectory), NullLogger<EnvelopeSecretProtector>.Instance), NullLogger<SqliteSecretVault>.Instance).GetLoginAsync("github.com");
        Assert.Equal(("p,w\"1", "ann"), (login!.Password, login.Username));
        Assert.False((await importer.ImportTextAsync("a,b\n1,2\n")).Success);
        Assert.False((await importer.ImportFileAsync(Path.Combine(profile.Paths.RootDirectory, "missing.csv"))).Success);
    }
}
