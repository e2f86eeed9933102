namespace MileVan.Hosting;

/// <summary>
/// Whether the model requests of the current async flow belong to a task whose inference must
/// stay on local or self-hosted routes. Work that could reach a hosted model reads
/// <see cref="Required"/> and holds back.
/// </summary>
public static class LocalInferenceTaskScope
{
    private static readonly AsyncLocal<bool> Current = new();

    /// <summary>True inside a scope entered with <c>required: true</c>.</summary>
    public static bool Required => Current.Value;

    /// <summary>Sets the flow's requirement until disposed; an inner scope never lifts an outer requirement.</summary>
    public static IDisposable Enter(bool required)
    {
        var previous = Current.Value;
        Current.Value = previous || required;
        return new Scope(previous);
    }

    private sealed class Scope(bool previous) : IDisposable
    {
        public void Dispose() => Current.Value = previous;
    }
}
