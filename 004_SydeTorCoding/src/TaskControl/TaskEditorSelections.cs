using System.Security.Cryptography;
using SydeTor.Coding.Ide;

namespace SydeTor.Coding.TaskControl;

/// <summary>
/// Editor selections a companion registered for one checkout, each under a random token that expires after
/// <see cref="Lifetime"/>. An expired or removed token raises <see cref="TokenRetired"/>.
/// </summary>
public sealed class TaskEditorSelections
{
    /// <summary>How long a registered selection can be used.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    private const int Limit = 16;
    private readonly object _gate = new();
    private readonly Dictionary<string, (IdeDocumentContext Document, DateTimeOffset Expires)> _selections = new(StringComparer.Ordinal);
    private readonly TimeProvider _time;

    public TaskEditorSelections(string checkout, TimeProvider? time)
    {
        Checkout = checkout;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The checkout the selections belong to.</summary>
    public string Checkout { get; }

    /// <summary>Raised with the token of a selection that expired or was replaced.</summary>
    public event Action<string>? TokenRetired;

    /// <summary>Registers <paramref name="document"/>; the oldest selection is retired beyond 16.</summary>
    public TaskEditorContextRef Register(IdeDocumentContext document)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var retired = new List<string>();
        lock (_gate)
        {
            retired.AddRange(Expire());
            if (_selections.Count >= Limit)
            {
                var oldest = _selections.MinBy(s => s.Value.Expires).Key;
                _selections.Remove(oldest);
                retired.Add(oldest);
            }
            _selections[token] = (document, _time.GetUtcNow() + Lifetime);
        }
        Retire(retired);
        return new TaskEditorContextRef(token);
    }

    /// <summary>The registered selection; a conflict when it expired or is unknown.</summary>
    public IdeDocumentContext Resolve(TaskEditorContextRef selection) => Find(selection).Document;

    /// <summary>How long the selection stays usable; a conflict when it expired or is unknown.</summary>
    public TimeSpan Remaining(TaskEditorContextRef selection) => Find(selection).Expires - _time.GetUtcNow();

    private (IdeDocumentContext Document, DateTimeOffset Expires) Find(TaskEditorContextRef selection)
    {
        List<string> retired;
        (IdeDocumentContext, DateTimeOffset) found;
        bool known;
        lock (_gate)
        {
            retired = Expire();
            known = _selections.TryGetValue(selection.Token, out found);
        }
        Retire(retired);
        return known ? found : throw new TaskControlConflictException("The editor selection expired. Select the text again.");
    }

    private List<string> Expire()
    {
        var now = _time.GetUtcNow();
        var expired = _selections.Where(s => s.Value.Expires <= now).Select(s => s.Key).ToList();
        foreach (var token in expired) _selections.Remove(token);
        return expired;
    }

    private void Retire(List<string> tokens)
    {
        foreach (var token in tokens) TokenRetired?.Invoke(token);
    }
}
