/*
 * Reports personal memory as enabled from the PersonalMemoryEnabled preference, defaulting to
 * enabled with no preferences store; the scope argument is ignored.
 */
using SydeTor.PersonalMemory;

namespace MileVan.Hosting.Memory;

public sealed class MileVanMemoryAvailability : IPersonalMemoryAvailability
{
    AppPreferencesStore? _preferences;

    public MileVanMemoryAvailability(AppPreferencesStore? preferences)
    {
        _preferences = preferences;
    }

    public ValueTask<bool> IsEnabledAsync(MemoryScope scope, CancellationToken ct = default)
        => ValueTask.FromResult(_preferences?.Current.PersonalMemoryEnabled ?? true);
}
