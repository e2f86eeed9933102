namespace MileVan.Ui;

// What the terminal shows for a model turn. In --json every event is emitted as one JSON line.
public sealed record RendererOptions {
    /// <summary>
    /// When set, each event becomes one JSON line on stdout.
    /// </summary>
    public bool Json { get; init; }
    public bool ShowThinking { get; init; }
    public bool Quiet { get; init; }
}
