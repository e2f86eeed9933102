/*
 * Tracks one context-inspector selection per task id, plus which tasks are submitting, all under a
 * single lock. Each selection is stored with a draft key, and an entry counts only while isCurrent
 * accepts that key. Every write compares the stored selection by reference against the caller's
 * expected one, so a caller holding an outdated selection changes nothing. A submission runs from
 * TryBeginSubmission to FinishSubmission, and Change does nothing for that task in between.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydeTor.Chat.Components;

public sealed class ContextInspectorChoices<TDraftKey>(
    Func<TDraftKey, bool> isCurrent)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _choices = new(StringComparer.Ordinal);
    private readonly HashSet<string> _submissions = new(StringComparer.Ordinal);

    public ContextInspectorSelection? Read(string taskId)
    {
        lock (_gate)
        {
            return ReadEntry(taskId)?.Selection;
        }
    }

    public bool IsSubmitting(string taskId)
    {
        lock (_gate) return _submissions.Contains(taskId);
    }

    public void Change(
        string taskId, TDraftKey key, ContextInspectorSelection? expected,
        ContextInspectorSelection? selection)
    {
        lock (_gate)
        {
            // Ignore the change if the task is submitting or the selection was replaced since the
            // caller read it.
            if (_submissions.Contains(taskId) ||
                !ReferenceEquals(ReadEntry(taskId)?.Selection, expected))
            {
                return;
            }
            if (selection is null)
            {
                _choices.Remove(taskId);
                return;
            }
            // Clearing needs no key, but storing needs a current one.
            if (key is null || !isCurrent(key))
            {
                return;
            }
            // Drop every stored entry whose key is no longer current before adding this one.
            foreach (var stale in _choices
                .Where(pair => !isCurrent(pair.Value.Key))
                .Select(pair => pair.Key)
                .ToArray())
            {
                _choices.Remove(stale);
            }
            _choices[taskId] = new(key, selection);
        }
    }

    public bool TryBeginSubmission(
        string taskId, ContextInspectorSelection expected)
    {
        lock (_gate)
        {
            return ReferenceEquals(ReadEntry(taskId)?.Selection, expected) &&
                _submissions.Add(taskId);
        }
    }

    public void FinishSubmission(
        string taskId, ContextInspectorSelection expected, bool accepted)
    {
        lock (_gate)
        {
            // The submitting flag is cleared even when the selection changed meanwhile.
            _submissions.Remove(taskId);
            if (ReadEntry(taskId) is not { Selection: var selection } entry ||
                !ReferenceEquals(selection, expected))
            {
                return;
            }
            if (accepted)
            {
                _choices.Remove(taskId);
                return;
            }
            // On rejection, keep the selection but mark it for review; the new instance stops
            // older expected references from matching.
            _choices[taskId] = entry with
            {
                Selection = expected with { RequiresReview = true },
            };
        }
    }

    private Entry? ReadEntry(string taskId)
    {
        // Reading also removes an entry whose key is no longer current, so even Read changes the
        // dictionary.
        if (!_choices.TryGetValue(taskId, out var entry)) return null;
        if (isCurrent(entry.Key)) return entry;
        _choices.Remove(taskId);
        return null;
    }

    private sealed record Entry(TDraftKey Key, ContextInspectorSelection Selection);
}
