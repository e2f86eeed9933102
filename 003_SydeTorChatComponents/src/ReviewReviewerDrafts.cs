namespace SydeTor.Chat.Components;

/// <summary>
/// The reviewer choices of each task's change review, kept while the app runs so that reopening
/// the changes panel keeps them.
/// </summary>
public sealed class ReviewReviewerDrafts
{
    private static readonly ReviewReviewerChoices None = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, ReviewReviewerChoices> _choices = new(StringComparer.Ordinal);

    /// <summary>The task's choices; none picked when it has none yet.</summary>
    public ReviewReviewerChoices Read(string taskId)
    {
        lock (_gate) return _choices.GetValueOrDefault(taskId) ?? None;
    }

    /// <summary>Stores the task's choices if they are still <paramref name="expected"/>; false otherwise.</summary>
    public bool Change(string taskId, ReviewReviewerChoices expected, ReviewReviewerChoices choices)
    {
        lock (_gate)
        {
            if (Read(taskId) != expected) return false;
            _choices[taskId] = choices;
            return true;
        }
    }

    /// <summary>These drafts as seen by review work that ends with <paramref name="cancellationToken"/>.</summary>
    public ReviewReviewerScope Current(CancellationToken cancellationToken = default) => new(this, cancellationToken);

    /// <summary>Forgets one task's choices.</summary>
    public void Remove(string taskId)
    {
        lock (_gate) _choices.Remove(taskId);
    }

    /// <summary>Forgets every task's choices.</summary>
    public void Clear()
    {
        lock (_gate) _choices.Clear();
    }
}

/// <summary>The reviewer drafts a change review reads, and the token that ends the work it starts.</summary>
public sealed record ReviewReviewerScope(ReviewReviewerDrafts Drafts, CancellationToken CancellationToken);
