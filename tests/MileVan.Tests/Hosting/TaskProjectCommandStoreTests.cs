/*
 * Checks the per-task store for reviewed project commands. A discovered command starts at revision
 * 0 and needs saving, and a save moves it to revision 1, which a new store reads back. A save from
 * an outdated revision, or with a directory outside the checkout, is refused. A changed project
 * fingerprint turns a saved command back into one that needs review.
 */
using MileVan.Hosting;
using SydeTor.Coding.Commands;
using SydeTor.Coding.Tools.BackgroundShell;

namespace MileVan.Tests.Hosting;

public sealed class TaskProjectCommandStoreTests
{
    [Fact]
    public void A_reviewed_command_is_saved_by_revision_and_a_changed_project_file_asks_for_a_new_review()
    {
        using var profile = new TempProfile();
        var checkout = Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "checkout")).FullName;
        Directory.CreateDirectory(profile.Paths.SessionsDirectory);
        var binding = new TaskCommandBinding("task-1", Guid.NewGuid(), checkout, DateTime.UtcNow, checkout, null, null, "identity");
        var candidate = new ProjectCommandCandidate("test-app", ProjectCommandPurpose.Test, "App", "App.csproj", "a test project", ".",
            "dotnet", ["test"], ProjectCommandExpectedEvidence.Trx, new string('a', 64));
        var store = new TaskProjectCommandStore(profile.Paths, binding);

        var discovered = store.Load(candidate);
        // The edited definition carries a timeout and an environment reference, which the reload
        // must return unchanged.
        var saved = store.Save(discovered, candidate, discovered.Definition with { TimeoutSeconds = 120, EnvironmentReferences = ["CI"] });
        var reloaded = new TaskProjectCommandStore(profile.Paths, binding).RequireCurrent(saved, candidate);

        Assert.Equal((0L, true), (discovered.Revision, discovered.RequiresSave));
        Assert.Equal((1L, false, 120, "CI"), (reloaded.Revision, reloaded.RequiresSave, reloaded.Definition.TimeoutSeconds, reloaded.Definition.EnvironmentReferences[0]));
        // Saving again from the revision-0 copy conflicts with the revision-1 record now stored.
        Assert.Throws<InvalidOperationException>(() => store.Save(discovered, candidate, discovered.Definition));
        // A relative directory that climbs out of the checkout is rejected as a bad argument.
        Assert.Throws<ArgumentException>(() => store.Save(saved, candidate, saved.Definition with { RelativeDirectory = "../elsewhere" }));
        // Only the metadata fingerprint differs, and that alone makes the saved command stale.
        var changed = candidate with { MetadataFingerprint = new string('b', 64) };
        Assert.True(store.Load(changed).RequiresSave);
        Assert.Throws<InvalidOperationException>(() => store.RequireCurrent(saved, changed));
    }
}
