using Microsoft.JSInterop;

namespace SydeTor.Chat.Components;

/// <summary>
/// Calls the kit's browser functions, which wwwroot/chatComponents.js defines on
/// <c>window.chatComponents</c>.
/// </summary>
public static class ChatJs
{
    /// <summary>Calls <c>chatComponents.{function}</c> with the given arguments.</summary>
    public static async Task InvokeVoidAsync(IJSRuntime js, string function, params object?[] args)
    {
        ArgumentNullException.ThrowIfNull(js);
        await js.InvokeVoidAsync("chatComponents." + function, args);
    }
}
