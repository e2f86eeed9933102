using SydeTor.RemoteControl.Agent;
using SydeTor.Secrets;

namespace MileVan.Hosting.Secrets;

/// <summary>
/// Supplies a desktop interaction's credentials from the host vault at the
/// moment it runs, by slot name.
/// </summary>
public sealed class VaultDesktopSecretSlots : IDesktopSecretSlots
{
    private readonly ISecretVault vault;
    private readonly Dictionary<string, string> bindings;
    private readonly IReadOnlyCollection<string> names;

    /// <summary>
    /// Maps a slot name to the canonical vault name from which its value is
    /// read. A blank slot name or a name that is not canonical is rejected.
    /// </summary>
    public VaultDesktopSecretSlots(ISecretVault vault, IReadOnlyDictionary<string, string> bindings)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(bindings);
        this.vault = vault;
        // With an ordinal comparer, slot names that differ only in case are separate slots.
        this.bindings = new(StringComparer.Ordinal);
        foreach (var (slot, secretName) in bindings)
        {
            // The vault name must already be canonical: a name that normalization would change is
            // rejected rather than silently rewritten.
            if (string.IsNullOrWhiteSpace(slot) || !SecretNames.TryNormalize(secretName, out var normalized)
                || !string.Equals(secretName, normalized, StringComparison.Ordinal))
            {
                throw new ArgumentException("Slot names and canonical vault names are required.", nameof(bindings));
            }
            this.bindings.Add(slot, normalized);
        }
        // Slot names are fixed when the object is built, since the bindings are not changed
        // afterwards.
        names = Array.AsReadOnly(this.bindings.Keys.ToArray());
    }

    /// <inheritdoc/>
    public IReadOnlyCollection<string> SlotNames => names;

    /// <inheritdoc/>
    public Task<string?> ResolveAsync(string slot, CancellationToken ct)
    {
        // Cancellation is checked before the lookup. An unknown slot gives null, not an exception.
        ct.ThrowIfCancellationRequested();
        return bindings.TryGetValue(slot, out var name)
            ? vault.GetValueAsync(name, ct)
            : Task.FromResult<string?>(null);
    }
}
