/*
 * Wraps AppKit and UserNotifications calls for the dock badge, attention requests, notifications,
 * opening URLs and files, file picking, activation and appearance. The InvokeAsync overloads run
 * work inline when already on the main thread and otherwise post it with BeginInvokeOnMainThread,
 * completing a task with the result or exception. Most members route through them.
 * _attentionRequest keeps the latest dock attention request so it can be cancelled when a new one
 * is made or attention is cleared. Notifications share one identifier, so clearing removes the one
 * that NotifyAttentionAsync posts.
 */
using AppKit;
using Foundation;
using UniformTypeIdentifiers;
using UserNotifications;

namespace MileVan.App.Services;

/// <summary>Native macOS desktop services.</summary>
public static class DesktopPlatform
{
    /// <summary>
    /// Read and written only inside InvokeAsync callbacks, and so only on the main thread.
    /// </summary>
    private static nint? _attentionRequest;

    public static Task ClearAttentionAsync() => InvokeAsync(() =>
    {
        NSApplication.SharedApplication.DockTile.BadgeLabel = null;
        if (_attentionRequest is { } requestId)
        {
            NSApplication.SharedApplication.CancelUserAttentionRequest(requestId);
            _attentionRequest = null;
        }
        UNUserNotificationCenter.Current.RemoveDeliveredNotifications(["goal-supervision-attention"]);
    });

    public static Task NotifyAttentionAsync(string message) => InvokeAsync(async () =>
    {
        NSApplication.SharedApplication.DockTile.BadgeLabel = "!";
        // An earlier request is cancelled first so that _attentionRequest names the only
        // outstanding request.
        if (_attentionRequest is { } requestId)
            NSApplication.SharedApplication.CancelUserAttentionRequest(requestId);
        _attentionRequest = NSApplication.SharedApplication.RequestUserAttention(NSRequestUserAttentionType.CriticalRequest);

        var center = UNUserNotificationCenter.Current;
        // Authorization is requested only while undetermined; the settings are read again
        // afterwards because the request can change the status.
        if ((await center.GetNotificationSettingsAsync()).AuthorizationStatus is UNAuthorizationStatus.NotDetermined)
            await center.RequestAuthorizationAsync(UNAuthorizationOptions.Alert | UNAuthorizationOptions.Sound);
        var status = (await center.GetNotificationSettingsAsync()).AuthorizationStatus;
        // When notifications are denied, only the badge and dock attention remain.
        if (status is UNAuthorizationStatus.Authorized or UNAuthorizationStatus.Provisional)
        {
            using UNMutableNotificationContent content = new()
            {
                Title = DesktopHost.ApplicationTitle + " needs attention",
                Body = message,
                Sound = UNNotificationSound.Default,
            };
            // A null trigger delivers immediately.
            using var request = UNNotificationRequest.FromIdentifier("goal-supervision-attention", content, null);
            await center.AddNotificationRequestAsync(request);
        }
    });

    public static Task InvokeAsync(Action action) => InvokeAsync(() =>
    {
        action();
        return Task.CompletedTask;
    });

    public static Task InvokeAsync(Func<Task> action)
    {
        // On the main thread the action runs inline and its task is returned as is, so a
        // synchronous throw reaches the caller directly instead of as a faulted task.
        if (NSThread.IsMain) return action();
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Off the main thread, the returned task completes only after the posted action's own task
        // finishes, with any exception copied over.
        NSApplication.SharedApplication.BeginInvokeOnMainThread(async () =>
        {
            try { await action(); completion.SetResult(); }
            catch (Exception ex) { completion.SetException(ex); }
        });
        return completion.Task;
    }

    public static Task<T> InvokeAsync<T>(Func<T> action) => InvokeAsync(() => Task.FromResult(action()));

    public static Task<T> InvokeAsync<T>(Func<Task<T>> action)
    {
        if (NSThread.IsMain) return action();
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        NSApplication.SharedApplication.BeginInvokeOnMainThread(async () =>
        {
            try { completion.SetResult(await action()); }
            catch (Exception ex) { completion.SetException(ex); }
        });
        return completion.Task;
    }

    public static Task<bool> OpenUriAsync(Uri uri) => InvokeAsync(() =>
    {
        // Any other scheme returns false without asking the workspace to open it.
        if (uri.Scheme is not ("http" or "https" or "mailto" or "vscode" or "vscode-insiders")) return false;
        using var nsUrl = new NSUrl(uri.AbsoluteUri);
        return NSWorkspace.SharedWorkspace.OpenUrl(nsUrl);
    });

    public static Task<bool> OpenFileAsync(string path) => InvokeAsync(() =>
    {
        // Relative paths resolve against the process's current directory.
        using var nsUrl = NSUrl.FromFilename(Path.GetFullPath(path));
        return NSWorkspace.SharedWorkspace.OpenUrl(nsUrl);
    });

    public static Task<string?> PickFileAsync(string title, params string[] extensions) => InvokeAsync(() =>
    {
        using var panel = NSOpenPanel.OpenPanel;
        panel.CanChooseFiles = true;
        panel.CanChooseDirectories = false;
        panel.AllowsMultipleSelection = false;
        panel.Message = title;
        if (extensions.Length > 0)
            panel.AllowedContentTypes = extensions.Select(e => UTType.CreateFromExtension(e.TrimStart('.'))).ToArray();
        // A response of 1 means the user confirmed; cancelling, or a confirmed panel with no URL,
        // yields null.
        return panel.RunModal() == 1 ? panel.Url?.Path : null;
    });

    public static void BringToFront()
    {
        // Unlike the other members, this and Quit call AppKit directly on the caller's thread.
        NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
        NSApplication.SharedApplication.MainWindow?.MakeKeyAndOrderFront(null);
    }

    public static void Quit() => NSApplication.SharedApplication.Terminate(null);

    /// <summary>Applies the desktop appearance.</summary>
    public static void SetTheme(string theme)
    {
        // The task is not awaited, so off the main thread SetTheme returns before the change is
        // applied.
        InvokeAsync(() =>
        {
            var appKit = NSApplication.SharedApplication;
            // Any value other than "light" or "dark" sets null, which returns the app to the
            // system appearance.
            NSAppearance? appearance = theme switch
            {
                "light" => NSAppearance.GetAppearance(NSAppearance.NameAqua),
                "dark" => NSAppearance.GetAppearance(NSAppearance.NameDarkAqua),
                _ => null,
            };
            appKit.Appearance = appearance;
            return appearance;
        });
    }
}
