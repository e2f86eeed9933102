namespace SydeTor.Agent.Runtime;

/// <summary>
/// Adds context to a turn. Registered as a keyed service under its name, it runs when the host names it among a turn's
/// injectors (the coding options' AdditionalInjectorNames, NativeLaneInjectorNames for a native lane).
/// </summary>
public interface IContextInjector
{
    /// <summary>The text to add to the request's turn; null or empty when there is none.</summary>
    Task<string?> InjectAsync(ContextInjectionRequest request, CancellationToken ct = default);
}

/// <summary>An <see cref="IContextInjector"/> that runs a function.</summary>
public sealed class ContextInjector(Func<ContextInjectionRequest, CancellationToken, Task<string?>> inject) : IContextInjector
{
    public Task<string?> InjectAsync(ContextInjectionRequest request, CancellationToken ct = default) => inject(request, ct);
}
