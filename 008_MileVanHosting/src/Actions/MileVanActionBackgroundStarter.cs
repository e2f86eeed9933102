using System.Linq;
using SydeTor.Coding.Actions;
using SydeTor.Coding.Tools.BackgroundShell;

namespace MileVan.Hosting.Actions;

/// <summary>
/// Daemon-backed <see cref="ICodingActionBackgroundStarter"/>: delegates to the
/// resolved workspace's <see cref="BackgroundShellManager"/> under the run's
/// owner key so the start stays governed by the same path the Shell tool uses
/// (working-directory scope, shell-hook guard, owner-key completion delivery).
/// A workspace is resolved per call because background starts can outlive the
/// composer's current workspace switch — the manager must be the one whose
/// coding instance owns the conversation.
/// </summary>
public sealed class MileVanActionBackgroundStarter : ICodingActionBackgroundStarter
{
    private readonly Func<BackgroundShellManager?> _resolveManager;

    public MileVanActionBackgroundStarter(Func<BackgroundShellManager?> resolveManager)
    {
        _resolveManager = resolveManager;
    }

    public async Task<CodingActionBackgroundStartResult> StartAsync(
        string ownerId,
        string? name,
        string command,
        string workingDirectory,
        bool replaceExisting,
        CancellationToken ct = default)
    {
        var manager = _resolveManager()
            ?? throw new InvalidOperationException("Open a workspace before starting a background action.");

        // Stops only this owner's running shells whose name matches case-insensitively, so the new
        // start does not run alongside them. A null name also matches other unnamed shells.
        if (replaceExisting)
        {
            foreach (var existing in manager.List(ownerId))
            {
                if (existing.IsRunning && string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase))
                    manager.Stop(ownerId, existing.Id);
            }
        }

        var info = await manager.StartAsync(ownerId, command, workingDirectory, name, ct).ConfigureAwait(false);
        return new CodingActionBackgroundStartResult(info.Id, info.Name, info.WorkingDirectory);
    }

    /// <summary>
    /// Returns false, without throwing, when no workspace is open or Stop finds nothing, unlike
    /// StartAsync.
    /// </summary>
    public Task<bool> StopAsync(string ownerId, string shellId, CancellationToken ct = default)
    {
        var manager = _resolveManager();
        return Task.FromResult(manager is not null && manager.Stop(ownerId, shellId) is not null);
    }

    public bool IsRunning(string ownerId, string shellId)
    {
        var manager = _resolveManager();
        // Checks only this owner's shells, so an id belonging to another owner reads as not
        // running.
        return manager is not null && manager.List(ownerId).Any(s => s.Id == shellId && s.IsRunning);
    }
}
