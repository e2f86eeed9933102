// Stand-in for AppKit's modal panels (NSAlert, NSOpenPanel), the shared workspace (NSWorkspace)
// and the general pasteboard (NSPasteboard). No one sits at this host to answer a panel: an alert
// returns its default (first) button, as Return would, and an open panel chooses the path named by
// APPLE_STUB_OPEN_PANEL (else it returns Cancel with nothing chosen). NSWorkspace hands a URL to the system's opener; the pasteboard holds nothing,
// as no other app shares it here.
using System.ComponentModel;
using System.Diagnostics;
using Foundation;
using ObjCRuntime;
using UniformTypeIdentifiers;

namespace AppKit;

/// <summary>A modal alert with a message and buttons.</summary>
public sealed class NSAlert : NSObject
{
    /// <summary>The first button's response.</summary>
    public const int FirstButtonReturn = 1000;

    private readonly List<string> _buttons = [];

    /// <summary>The alert's headline.</summary>
    public string MessageText { get; set; } = "";

    /// <summary>The alert's detail text.</summary>
    public string InformativeText { get; set; } = "";

    /// <summary>The alert's severity.</summary>
    public NSAlertStyle AlertStyle { get; set; }

    /// <summary>The button titles, in order.</summary>
    public IReadOnlyList<string> Buttons => _buttons;

    /// <summary>Adds a button; the first one added is the default.</summary>
    public void AddButton(string title) => _buttons.Add(title);

    /// <summary>Shows the alert and returns the chosen button: here, the default first button.</summary>
    public nint RunModal() => FirstButtonReturn;
}

/// <summary>An alert's severity.</summary>
public enum NSAlertStyle : ulong
{
    /// <summary>A warning.</summary>
    Warning = 0,

    /// <summary>A critical failure.</summary>
    Critical = 2,
}

/// <summary>The response of a modal panel.</summary>
public enum NSModalResponse : long
{
    /// <summary>The user cancelled.</summary>
    Cancel = 0,

    /// <summary>The user confirmed.</summary>
    OK = 1,
}

/// <summary>A panel for choosing files or folders.</summary>
public sealed class NSOpenPanel : NSObject
{
    private NSOpenPanel()
    {
    }

    /// <summary>A new open panel.</summary>
    public static NSOpenPanel OpenPanel => new();

    /// <summary>Whether several items may be chosen.</summary>
    public bool AllowsMultipleSelection { get; set; }

    /// <summary>Whether files may be chosen.</summary>
    public bool CanChooseFiles { get; set; } = true;

    /// <summary>Whether folders may be chosen.</summary>
    public bool CanChooseDirectories { get; set; }

    /// <summary>Whether the panel offers to create a folder.</summary>
    public bool CanCreateDirectories { get; set; }

    /// <summary>The confirm button's title.</summary>
    public string Prompt { get; set; } = "";

    /// <summary>The panel's message.</summary>
    public string Message { get; set; } = "";

    /// <summary>The folder the panel opens in.</summary>
    public NSUrl? DirectoryUrl { get; set; }

    /// <summary>The content types that may be chosen.</summary>
    public UTType[] AllowedContentTypes { get; set; } = [];

    /// <summary>The chosen items.</summary>
    public NSUrl[] Urls { get; private set; } = [];

    /// <summary>The first chosen item, if any.</summary>
    public NSUrl? Url => Urls.FirstOrDefault();

    /// <summary>Shows the panel; with no one here to choose, it chooses the path named by APPLE_STUB_OPEN_PANEL, else it is cancelled with nothing chosen.</summary>
    public nint RunModal()
    {
        var path = Environment.GetEnvironmentVariable("APPLE_STUB_OPEN_PANEL");
        Urls = string.IsNullOrEmpty(path) ? [] : [NSUrl.FromFilename(path)];
        return (nint)(Urls.Length == 0 ? NSModalResponse.Cancel : NSModalResponse.OK);
    }
}

/// <summary>The shared workspace: opens URLs and files with the system's default handler.</summary>
public sealed class NSWorkspace : NSObject
{
    private NSWorkspace()
    {
    }

    /// <summary>The one workspace.</summary>
    public static NSWorkspace SharedWorkspace { get; } = new();

    /// <summary>Hands <paramref name="url"/> to the system's opener; false when none takes it.</summary>
    public bool OpenUrl(NSUrl url)
    {
        try
        {
            using var opener = Process.Start(new ProcessStartInfo(url.IsFileUrl ? url.Path! : url.AbsoluteString) { UseShellExecute = true });
            return opener is not null;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
}

/// <summary>The pasteboard shared by the apps of a desktop.</summary>
public sealed class NSPasteboard : NSObject
{
    private NSPasteboard()
    {
    }

    /// <summary>The general (copy and paste) pasteboard.</summary>
    public static NSPasteboard GeneralPasteboard { get; } = new();

    /// <summary>The copied objects of the given classes; none here, as no other app shares this pasteboard.</summary>
    public NSObject[]? ReadObjectsForClasses(Class[] classes, NSDictionary? options) => [];
}
