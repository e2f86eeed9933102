namespace SydeTor.Abstractions.LlmRouting;

/// <summary>A model the person pinned for quick choice: its provider, model id and the lane that serves it.</summary>
public sealed record ModelFavorite(string Provider, string Model, string? Lane = null)
{
    /// <summary>The lane (route) that serves it: <see cref="Lane"/>.</summary>
    public string? RouteName => Lane;
}

/// <summary>A favorite pinned or unpinned.</summary>
public sealed record ModelFavoriteChange(ModelFavorite Favorite, bool Pinned);
