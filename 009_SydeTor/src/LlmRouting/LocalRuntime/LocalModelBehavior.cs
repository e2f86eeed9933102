namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>How a local model treats requests: as its maker trained it, or abliterated (its refusals removed).</summary>
public enum LocalModelBehavior
{
    /// <summary>The model as published, with its usual refusals.</summary>
    Ollama,

    /// <summary>A model whose refusal behaviour was removed or reduced.</summary>
    Abliterated,
}

/// <summary>What a local model was classified as, and whether that means it declines less often.</summary>
public sealed record LocalModelClassification(LocalModelBehavior Behavior)
{
    /// <summary>The model is expected to decline fewer requests than the default lanes.</summary>
    public bool ReducedRefusal => Behavior == LocalModelBehavior.Abliterated;

    /// <summary>What the classification rests on, in words for the person.</summary>
    public string Evidence { get; init; } = "";
}
