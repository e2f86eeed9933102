using SydeTor.LlmRouting.LocalRuntime;

namespace MileVan.Tests.LlmRouting;

public class ManagedOllamaArtifactTests
{
    [Fact]
    public void A_pulled_model_serves_only_at_its_admitted_digest_and_never_while_its_pull_is_unconfirmed()
    {
        const string endpoint = "http://127.0.0.1:11434";
        // The installed digest is in upper case while the row's is in lower case. The match must
        // ignore case.
        var installed = new OllamaInstalledModel("qwen3", "sha256:AA", 1);
        ManagedOllamaArtifact Row(string? admitted, ManagedOllamaState state) =>
            new("http://127.0.0.1:11434/v1", "qwen3:latest", Guid.NewGuid(), "sha256:aa", admitted, state);

        // With no recorded rows, an installed model is allowed.
        Assert.True(ManagedOllamaArtifact.Allows([], endpoint, installed));
        // The row's "/v1" endpoint and ":latest" tag still match the plain endpoint and name, so
        // the admitted digest decides.
        Assert.True(ManagedOllamaArtifact.Allows([Row("aa", ManagedOllamaState.Activated)], endpoint, installed));
        // The row matches, but the admitted digest differs from the installed one, so it is
        // refused.
        Assert.False(ManagedOllamaArtifact.Allows([Row("bb", ManagedOllamaState.Activated)], endpoint, installed));
        // A matching digest is not enough while the row is only observed and not activated.
        Assert.False(ManagedOllamaArtifact.Allows([Row("aa", ManagedOllamaState.Observed)], endpoint, installed));
    }
}
