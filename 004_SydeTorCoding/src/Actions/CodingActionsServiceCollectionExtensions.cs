using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SydeTor.Services.Abstractions;

namespace SydeTor.Coding.Actions;

/// <summary>Registration of the coding-actions core.</summary>
public static class CodingActionsServiceCollectionExtensions
{
    /// <summary>
    /// Adds the script host and the <see cref="CodingActionRunner"/> over the registered action store, credential
    /// store, model callback, background starter and built-in handler (each looked up when an action runs); a
    /// registration made earlier is kept.
    /// </summary>
    public static IServiceCollection AddSydeTorCodingActions(this IServiceCollection services)
    {
        services.TryAddSingleton<CodingActionScriptHost>();
        services.TryAddSingleton(sp => new CodingActionRunner(
            sp.GetRequiredService<ICodingActionStore>(),
            sp.GetRequiredService<CodingActionScriptHost>(),
            () => sp.GetService<ICredentialStore>(),
            () => sp.GetService<ICodingActionLlmCallback>(),
            () => sp.GetService<ICodingActionBackgroundStarter>(),
            () => sp.GetService<ICodingActionBuiltInHandler>()));
        return services;
    }
}
