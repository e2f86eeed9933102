using SydeTor.Coding.Computer;

namespace MileVan.App.Platforms.macOS.Services;

/// <summary>The native macOS desktop of this app, as the workspaces' <see cref="IMacDesktopDriver"/>.</summary>
public sealed class MacDesktopDriver : IMacDesktopDriver;
