using SydeTor.Agent.Catalog;
using SydeTor.Secrets;

namespace SydeTor.Coding.Tools;

/// <summary>credentials.list: the names, kinds and sites of stored secrets, never their values.</summary>
public sealed class CredentialsListTool(ISecretVault vault)
{
    public sealed record Input;

    public sealed record Credential(string Name, string Kind, string? Site, string? Username);

    public sealed record Output(IReadOnlyList<Credential> Credentials);

    public ToolDescriptor Descriptor => ToolDescriptor.Create<Input, Output>(
        "credentials.list", "coding",
        "List the stored credentials by name, kind and site (values are never shown); refer to one by name.",
        ToolCostClass.Free, ToolSideEffect.ReadOnly, (_, ct) => ListAsync(ct));

    public async Task<Output> ListAsync(CancellationToken ct) =>
        new((await vault.ListAsync(ct).ConfigureAwait(false))
            .Select(entry => new Credential(entry.Name, entry.Kind, entry.Site, entry.UsernameHint))
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList());
}

/// <summary>
/// harness.decline: the model's explicit refusal of a request, with its reason, so the harness
/// records a decline (and may hand the request on) instead of reading silence as completion.
/// </summary>
public sealed class HarnessDeclineTool
{
    public sealed record Input(string Reason);

    public sealed record Output(bool Declined, string Reason);

    public ToolDescriptor Descriptor => ToolDescriptor.Create<Input, Output>(
        "harness.decline", "coding",
        "Decline the request when you cannot or will not do it; give the reason. Do not also claim the work is done.",
        ToolCostClass.Free, ToolSideEffect.None,
        (input, _) => string.IsNullOrWhiteSpace(input.Reason)
            ? throw new ToolCallNotDispatchedException("Give the reason for declining.")
            : Task.FromResult(new Output(true, input.Reason.Trim())));
}
