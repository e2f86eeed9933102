namespace SydeTor.Abstractions.LlmRouting;

/// <summary>A model id with an optional reasoning effort after "@", e.g. "gpt-5@high".</summary>
public sealed record ModelReasoningSelection(string Base, string Effort)
{
    /// <summary>The model id without the effort.</summary>
    public string Model => Base;

    /// <summary>Splits at the last "@"; with none, or nothing after it, the effort is empty.</summary>
    public static ModelReasoningSelection Split(string model)
    {
        var at = model.LastIndexOf('@');
        return at <= 0 || at == model.Length - 1 ? new(model, "") : new(model[..at], model[(at + 1)..]);
    }

    /// <summary>The model id with <paramref name="effort"/> after "@"; an empty effort gives the model id alone.</summary>
    public static string Combine(string model, string effort) =>
        string.IsNullOrWhiteSpace(effort) ? model : model + "@" + effort;
}
