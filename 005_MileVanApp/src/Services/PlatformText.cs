/*
 * Supplies the shortcut and desktop-control text for the UI, evaluated on each read from the host
 * operating system. Mac Catalyst and macOS get the ⌘ shortcuts, and every other host gets the Ctrl
 * forms.
 */
namespace MileVan.App.Services;

/// <summary>Exact user-facing control text per host platform.</summary>
public static class PlatformText
{
    public static string NewChatShortcut => OperatingSystem.IsMacCatalyst() || OperatingSystem.IsMacOS() ? "⌘N" : "Ctrl+N";
    public static string SettingsShortcut => OperatingSystem.IsMacCatalyst() || OperatingSystem.IsMacOS() ? "⌘," : "Ctrl+,";
    public static string DesktopControl => OperatingSystem.IsWindows()
        ? "Desktop control uses the current Windows desktop."
        : OperatingSystem.IsMacOS()
            ? "Native Mac app control requires Screen & System Audio Recording and Accessibility permission in System Settings > Privacy & Security. The first request opens the macOS permission prompt."
            : "Native desktop control is available in the Windows and macOS desktop apps.";
}
