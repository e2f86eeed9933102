/*
 * Supplies text that depends on the platform: the settings shortcut uses the Command symbol on
 * macOS and Mac Catalyst and Ctrl elsewhere, and the desktop-control note picks Windows, macOS or
 * fallback wording.
 */
namespace MileVan.App.Services;

public static class PlatformText
{
    public static string SettingsShortcut => OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst() ? "⌘," : "Ctrl+,";

    public static string DesktopControl => OperatingSystem.IsWindows()
        ? "Desktop control uses the current Windows desktop."
        : OperatingSystem.IsMacOS()
            ? "Native Mac app control requires Screen & System Audio Recording and Accessibility permission in System Settings > Privacy & Security. The first request opens the macOS permission prompt."
            : "Native desktop control is available in the Windows and macOS desktop apps.";
}
