namespace SydeTor.Coding.Computer;

/// <summary>
/// The macOS desktop that the desktop app hosts, handed to each workspace's services so that computer
/// control there can reach the person's own desktop. The app registers it; no workspace service asks
/// anything of it yet.
/// </summary>
public interface IMacDesktopDriver;
