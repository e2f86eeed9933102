/*
 * Runs a model review of one file change through AtReviewOwnerAsync and publishes the result only
 * if no newer request has replaced it and the checkout still matches, and separately reads stored
 * test evidence for a conversation. FinishReviewAsync binds the review, reads and prepares the
 * change, begins a pending run in the store, then re-checks the run version and revision before
 * each review cycle. TestEvidenceRead confirms that the expected acceptance result is current both
 * before and after reading the attachment, and returns null otherwise.
 */
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Coding.Review;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

public sealed partial class ConversationRunner : IDisposable, IAsyncDisposable
{
    private sealed partial class ReviewRequest
    {
        internal async Task<StructuredReviewView> FinishReviewAsync()
        {
            // The using takes a null resource when RuntimeWork is absent, so the body then runs
            // without entering any runtime work scope.
            using (_parent.RuntimeWork is null ? null : await _parent.RuntimeWork.EnterAsync(ct).ConfigureAwait(false))
            {
                var binding = await _parent.BindReviewAsync(revision.Path, revision.OriginalPath, side, ct).ConfigureAwait(false);
                await _parent.AtReviewOwnerAsync(binding, true, () => true, ct).ConfigureAwait(false);
                var reviews = _parent._services.GetRequiredService<ModelPanelReviewService>();
                var change = await binding.Git.ReadAsync(binding.Workspace, revision.Path, revision.OriginalPath, ct).ConfigureAwait(false);
                var input = await reviews.PrepareChangeAsync(change, revision, side, ct).ConfigureAwait(false);
                // Begin records a pending run tied to expectedRunVersion, and the returned
                // RunVersion is what StillCurrent and Publish compare against later.
                var pending = await _parent.AtReviewOwnerAsync(binding, true,
                    () => binding.Store.Update((row, next) => row.Begin(expectedRunVersion, next)), ct).ConfigureAwait(false);
                var result = await reviews.ReviewChangeAsync(
                    _parent.ConversationId, input, primary, second,
                    async cycleToken =>
                    {
                        // The owner and version check runs both before and after the revision
                        // check, so a replacement that arrives during the awaited revision read is
                        // also caught.
                        await _parent.AtReviewOwnerAsync(binding, true, StillCurrent, cycleToken).ConfigureAwait(false);
                        await RequireReviewRevisionAsync(binding, revision, cycleToken).ConfigureAwait(false);
                        await _parent.AtReviewOwnerAsync(binding, true, StillCurrent, cycleToken).ConfigureAwait(false);
                    }, ct).ConfigureAwait(false);
                await _parent.AtReviewOwnerAsync(binding, true, StillCurrent, ct).ConfigureAwait(false);
                var current = await binding.Git.ReadRevisionAsync(binding.Workspace, revision.Path, revision.OriginalPath, ct).ConfigureAwait(false);
                // The file is read again after the model call, and a result from a different
                // checkout is dropped by throwing rather than being published.
                if (SameReviewCheckout(revision, current) == false) throw new InvalidOperationException("The review belongs to a different checkout.");
                return await _parent.AtReviewOwnerAsync(binding, true,
                    () => binding.Store.Update((row, next) => row.Publish(pending.RunVersion, next, result)).Observe(current, side, true),
                    ct).ConfigureAwait(false);

                bool StillCurrent()
                {
                    // Throwing instead of returning false aborts the whole review rather than just
                    // skipping one step.
                    if (binding.Store.Observe().RunVersion != pending.RunVersion) throw new InvalidOperationException("A newer review replaced this request.");
                    return true;
                }
            }
        }
    }

    private sealed class TestEvidenceRead
    {
        public ConversationRunner Parent = null!;
        public CodingAcceptanceResult expected = null!;
        public Guid runId;
        public bool output;
        public CancellationToken ct;

        internal async Task<byte[]?> ReadAsync()
        {
            if (Parent.IsCurrentTestEvidence(expected) is false) return null;
            if (Parent._services.GetService<AttachmentStore>() is not { } store) return null;
            // Takes the first check whose evidence has this RunId, and checks without evidence are
            // skipped through the null-conditional.
            var match = expected.Checks.Select(check => check.TestEvidence).FirstOrDefault(item => item?.RunId == runId);
            if (match is null) return null;
            var data = await (output ?
                store.ReadTestCommandOutputAsync(Parent.ConversationId, match, ct) :
                store.ReadTestReportAsync(Parent.ConversationId, match, ct)).ConfigureAwait(false);
            // Rechecked after the await, so evidence that became stale during the read yields
            // null.
            return Parent.IsCurrentTestEvidence(expected) ? data : null;
        }
    }
}
