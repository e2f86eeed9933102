/*
 * Immutable context selection: source, text, draft view and excluded keys, with RequiresReview
 * false unless set.
 */
using System;
using System.Collections.Generic;
using SydeTor.Agent.Runtime;

namespace SydeTor.Chat.Components;

public sealed record ContextInspectorSelection(
    IContextInspectorSource Source,
    string Text,
    ContextDraftView Draft,
    IReadOnlyList<string> ExcludedKeys,
    bool RequiresReview = false
)
{
    /// <summary>
    /// The source must be the same instance, and the text must match ordinally.
    /// </summary>
    public bool Matches(IContextInspectorSource source, string text)
        => ReferenceEquals(Source, source) &&
            string.Equals(Text, text, StringComparison.Ordinal);
}
