namespace SydeTor.Coding.Context;

/// <summary>Whether the host currently lets the context engine serve searches.</summary>
public interface ICodingContextEngineAvailability
{
    /// <summary>True when the engine is enabled for this host.</summary>
    ValueTask<bool> IsEnabledAsync(CancellationToken ct = default);
}
