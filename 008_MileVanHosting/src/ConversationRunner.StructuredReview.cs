using Microsoft.Extensions.DependencyInjection;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Review;

namespace MileVan.Hosting;

public sealed partial class ConversationRunner
{
    /// <summary>
    /// Reads the saved review of one side of a changed file. Its revision is shown as verified only when
    /// the checkout still stands at <paramref name="revision"/>, the revision on screen.
    /// </summary>
    public Task<StructuredReviewView> ReadStructuredReviewAsync(
        string path,
        string? originalPath,
        GitReviewSide side,
        GitReviewRevision? revision,
        CancellationToken ct = default)
        => Task.Run(async () =>
        {
            var binding = await BindReviewAsync(path, originalPath, side, ct).ConfigureAwait(false);
            var current = await binding.Git.ReadRevisionAsync(binding.Workspace, path, originalPath, ct).ConfigureAwait(false);
            var verified = revision is not null && SameReviewCheckout(revision, current);
            return await AtReviewOwnerAsync(binding, false,
                () => binding.Store.Observe().Observe(current, side, verified), ct).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Has the chosen reviewers review one side of <paramref name="revision"/> and publishes the run. The
    /// request names the run version it saw, so a review started from an older view is refused.
    /// </summary>
    public Task<StructuredReviewView> RunStructuredReviewAsync(
        GitReviewRevision revision,
        GitReviewSide side,
        long expectedRunVersion,
        StructuredReviewPick primary,
        StructuredReviewPick? second,
        CancellationToken ct = default)
        => Task.Run(() => new ReviewRequest(this, revision, side, expectedRunVersion, primary, second, ct).FinishReviewAsync(), ct);

    /// <summary>
    /// Marks one side of <paramref name="revision"/> viewed, or clears the mark, while the checkout still
    /// stands at it; the request names the viewed version it saw.
    /// </summary>
    public Task<StructuredReviewView> SetReviewViewedAsync(
        GitReviewRevision revision,
        GitReviewSide side,
        long expectedViewedVersion,
        bool viewed,
        CancellationToken ct = default)
        => Task.Run(async () =>
        {
            var binding = await BindReviewAsync(revision.Path, revision.OriginalPath, side, ct).ConfigureAwait(false);
            await RequireReviewRevisionAsync(binding, revision, ct).ConfigureAwait(false);
            return await AtReviewOwnerAsync(binding, true,
                () => binding.Store.Update((row, next) => row.MarkViewed(expectedViewedVersion, next, viewed ? revision : null))
                    .Observe(revision, side, true),
                ct).ConfigureAwait(false);
        }, ct);

    /// <summary>The task's checkout, session and saved-review file for one side of one path.</summary>
    private async Task<ReviewBinding> BindReviewAsync(
        string path, string? originalPath, GitReviewSide side, CancellationToken ct)
    {
        var (catalog, session, workspace, git) = await ResolveChangeReviewAsync(ct).ConfigureAwait(false);
        var paths = _services.GetRequiredService<MileVanDataPaths>();
        // The checkout folder's identity keys the saved review, so a folder made again under the same
        // path starts with no review.
        var root = TaskCreationIdentity.Capture(workspace.FullRoot);
        return new ReviewBinding(catalog, session, workspace, git, root,
            new TaskStructuredReviewStore(paths, session, root, path, originalPath, side));
    }

    /// <summary>
    /// Runs <paramref name="action"/> while the task's session and checkout are still those of
    /// <paramref name="binding"/>; a <paramref name="write"/> also needs this runner to own the task.
    /// </summary>
    private async Task<T> AtReviewOwnerAsync<T>(
        ReviewBinding binding, bool write, Func<T> action, CancellationToken ct)
    {
        using var owner = write
            ? BindTaskOwner() ?? throw new InvalidOperationException("Open this task as the execution owner before reviewing its changes.")
            : null;
        lock (_gate)
        {
            if (_disposed)
                throw new InvalidOperationException("Open this task before reviewing changes.");
        }
        return await binding.Catalog.RunSessionWorkspaceActionAsync(
            binding.Session, binding.Workspace.FullRoot, () => Task.FromResult(action()), ct).ConfigureAwait(false);
    }

    /// <summary>Whether two reads of a changed file saw the same checkout, index entry and bytes.</summary>
    private static bool SameReviewCheckout(GitReviewRevision expected, GitReviewRevision current)
        => expected == current;

    /// <summary>Throws when the file no longer stands at <paramref name="revision"/>.</summary>
    private static async Task RequireReviewRevisionAsync(
        ReviewBinding binding, GitReviewRevision revision, CancellationToken ct)
    {
        var current = await binding.Git.ReadRevisionAsync(binding.Workspace, revision.Path, revision.OriginalPath, ct).ConfigureAwait(false);
        if (!SameReviewCheckout(revision, current))
            throw new InvalidOperationException("The file changed since it was shown. Refresh Changes and try again.");
    }

    /// <summary>One structured review run: what was asked, by whom, against which revision and run version.</summary>
    private sealed partial class ReviewRequest
    {
        private readonly ConversationRunner _parent;
        private readonly GitReviewRevision revision;
        private readonly GitReviewSide side;
        private readonly long expectedRunVersion;
        private readonly StructuredReviewPick primary;
        private readonly StructuredReviewPick? second;
        private readonly CancellationToken ct;

        internal ReviewRequest(
            ConversationRunner parent,
            GitReviewRevision revision,
            GitReviewSide side,
            long expectedRunVersion,
            StructuredReviewPick primary,
            StructuredReviewPick? second,
            CancellationToken ct)
        {
            _parent = parent;
            this.revision = revision;
            this.side = side;
            this.expectedRunVersion = expectedRunVersion;
            this.primary = primary;
            this.second = second;
            this.ct = ct;
        }
    }
}
