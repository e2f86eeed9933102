/*
 * Runs work on the macOS main thread and wraps AppKit calls for opening URLs and files, picking a
 * file, activating the app, quitting and setting its appearance. Each InvokeAsync overload runs
 * the delegate inline when already on the main thread. Otherwise it queues the delegate with
 * BeginInvokeOnMainThread and completes a TaskCompletionSource with its result or exception. The
 * UI helpers go through InvokeAsync, so callers on worker threads can await them. FolderLauncher
 * creates the folder before opening it, and on any exception it logs to file and returns false.
 */
using System.Linq;
using System.Runtime.InteropServices;
using AppKit;
using Foundation;

namespace MileVan.App.Services;

public static class DesktopPlatform
{
    public static Task InvokeAsync(Action action)
    {
        // On the main thread the action runs synchronously, so its exception is thrown straight to
        // the caller rather than stored in a faulted task.
        if (NSThread.IsMain) { action(); return Task.CompletedTask; }
        // RunContinuationsAsynchronously stops the caller's continuation from running inline
        // inside SetResult on the main-thread callback.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
        {
            try { action(); completion.SetResult(); }
            catch (Exception exception) { completion.SetException(exception); }
        });
        return completion.Task;
    }

    public static Task InvokeAsync(Func<Task> action)
    {
        if (NSThread.IsMain) return action();
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The async lambda becomes a void-returning Action, so the try/catch inside it is what
        // carries an exception back to the awaiting caller.
        NSApplication.SharedApplication.BeginInvokeOnMainThread(async () =>
        {
            try { await action(); completion.SetResult(); }
            catch (Exception exception) { completion.SetException(exception); }
        });
        return completion.Task;
    }

    public static Task<T> InvokeAsync<T>(Func<T> action)
    {
        if (NSThread.IsMain) return Task.FromResult(action());
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
        {
            try { completion.SetResult(action()); }
            catch (Exception exception) { completion.SetException(exception); }
        });
        return completion.Task;
    }

    public static Task<T> InvokeAsync<T>(Func<Task<T>> action)
    {
        // On the main thread the caller gets the delegate's own task back, with no extra wrapper.
        if (NSThread.IsMain) return action();
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        NSApplication.SharedApplication.BeginInvokeOnMainThread(async () =>
        {
            try { completion.SetResult(await action()); }
            catch (Exception exception) { completion.SetException(exception); }
        });
        return completion.Task;
    }

    public static Task<bool> OpenUriAsync(Uri uri) => InvokeAsync(() =>
    {
        // Only these five schemes reach the workspace. Any other scheme, such as file, returns
        // false without opening anything.
        if (uri.Scheme is not ("http" or "https" or "mailto" or "vscode" or "vscode-insiders")) return false;
        using var url = new NSUrl(uri.AbsoluteUri);
        return NSWorkspace.SharedWorkspace.OpenUrl(url);
    });

    public static Task<bool> OpenFileAsync(string path) => InvokeAsync(() =>
    {
        // GetFullPath resolves a relative path against the current directory before it becomes a
        // file URL.
        using var url = NSUrl.FromFilename(Path.GetFullPath(path));
        return NSWorkspace.SharedWorkspace.OpenUrl(url);
    });

    public static Task<string?> PickFileAsync(string title, params string[] extensions) => InvokeAsync(() =>
    {
        using var panel = NSOpenPanel.OpenPanel;
        panel.CanChooseFiles = true;
        panel.CanChooseDirectories = false;
        panel.AllowsMultipleSelection = false;
        panel.Message = title;
        if (extensions.Length > 0)
            panel.AllowedContentTypes = extensions.Select(extension => UniformTypeIdentifiers.UTType.CreateFromExtension(extension.TrimStart('.'))).ToArray();
        // RunModal blocks until the panel closes. A result of 1 means the user confirmed, and any
        // other result, or a missing URL, gives null.
        return panel.RunModal() == 1 ? panel.Url?.Path : null;
    });

    public static void BringToFront()
    {
        NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
        // When there is no main window, only the application is activated.
        NSApplication.SharedApplication.MainWindow?.MakeKeyAndOrderFront(null);
    }

    public static void Quit() => NSApplication.SharedApplication.Terminate(null);

    public static void SetTheme(string theme) => InvokeAsync(() =>
    {
        var app = NSApplication.SharedApplication;
        // Any value other than "light" or "dark" sets a null appearance, which makes AppKit follow
        // the system appearance.
        app.Appearance = theme switch
        {
            "light" => NSAppearance.GetAppearance(NSAppearance.NameAqua),
            "dark" => NSAppearance.GetAppearance(NSAppearance.NameDarkAqua),
            _ => null
        };
    });
}

public static class FolderLauncher
{
    public static async Task<bool> OpenAsync(string folder)
    {
        // CreateDirectory does nothing if the folder exists and creates any missing parents, so
        // the folder is there before it is opened.
        try { Directory.CreateDirectory(folder); return await DesktopPlatform.OpenFileAsync(folder); }
        catch (Exception exception) { DesktopHost.LogToFile("Open folder failed: " + exception.Message); return false; }
    }
}
