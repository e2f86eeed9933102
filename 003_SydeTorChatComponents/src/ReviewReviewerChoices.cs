using System.Collections.Generic;

namespace SydeTor.Chat.Components;

/// <summary>One reviewer's chosen lane, provider and model.</summary>
public sealed record ReviewReviewerPick(string Lane, string Provider, string Model);

/// <summary>The current primary/second reviewer picks plus whether the second reviewer is used.</summary>
public sealed record ReviewReviewerChoices(
    ReviewReviewerPick? Primary = null,
    ReviewReviewerPick? Second = null,
    bool UseSecond = false);

/// <summary>An available lane with its provider and default model.</summary>
public sealed record ReviewReviewerLane(string Name, string Provider, string DefaultModel);

/// <summary>A lane's model catalog, with an optional notice.</summary>
public sealed record ReviewReviewerCatalog(string Lane, IReadOnlyList<string> Models, string? Notice = null);
