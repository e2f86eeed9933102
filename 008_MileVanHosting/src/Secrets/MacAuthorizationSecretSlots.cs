using SydeTor.RemoteControl.Agent;
using SydeTor.Secrets;

namespace MileVan.Hosting.Secrets;

/// <summary>
/// The macOS desktop's secret slots: the account name and password that a desktop interaction types
/// into a system authorization prompt, read from the vault when the interaction runs.
/// </summary>
public sealed class MacAuthorizationSecretSlots(ISecretVault vault) : IDesktopSecretSlots
{
    /// <summary>The slot (and vault name) of the account that answers an authorization prompt.</summary>
    public const string AccountSlot = "macos.authorization.account";

    /// <summary>The slot (and vault name) of that account's password.</summary>
    public const string PasswordSlot = "macos.authorization.password";

    private readonly VaultDesktopSecretSlots _slots = new(vault, new Dictionary<string, string>
    {
        [AccountSlot] = AccountSlot,
        [PasswordSlot] = PasswordSlot,
    });

    /// <inheritdoc/>
    public IReadOnlyCollection<string> SlotNames => _slots.SlotNames;

    /// <inheritdoc/>
    public Task<string?> ResolveAsync(string slot, CancellationToken ct) => _slots.ResolveAsync(slot, ct);
}
