using SydeTor.Coding.Ide;

namespace SydeTor.Coding.TaskControl;

/// <summary>A request for an inline completion at the editor's cursor (the selection's start).</summary>
public sealed record InlineRequest(IdeDocumentContext Document);
