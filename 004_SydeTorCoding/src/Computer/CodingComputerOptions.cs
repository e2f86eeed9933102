namespace SydeTor.Coding.Computer;

/// <summary>Browser and computer control (Coding:Computer): whether it is on, the screen it works in, the Chrome it drives and its limits.</summary>
public sealed class CodingComputerOptions
{
    /// <summary>Whether the agent may drive a browser or the desktop.</summary>
    public bool Enabled { get; set; }

    /// <summary>Width of the controlled viewport, in pixels.</summary>
    public int Width { get; set; } = 1280;

    /// <summary>Height of the controlled viewport, in pixels.</summary>
    public int Height { get; set; } = 800;

    /// <summary>The agent's own Chrome profile folder.</summary>
    public string? BrowserProfileDirectory { get; set; }

    /// <summary>Drive the user's own Chrome profile instead of the agent's.</summary>
    public bool UsePersonalChrome { get; set; }

    /// <summary>The user's Chrome profile folder, when <see cref="UsePersonalChrome"/> is on.</summary>
    public string? PersonalChromeUserDataDirectory { get; set; }

    /// <summary>A running Chrome's DevTools endpoint on this computer (loopback only), or none.</summary>
    public string? ChromeCdpEndpoint { get; set; }

    /// <summary>How many actions one verification challenge may take.</summary>
    public int ChallengeMaxActions { get; set; } = 20;

    /// <summary>How long one verification challenge may take, in seconds.</summary>
    public int ChallengeTimeoutSeconds { get; set; } = 120;
}
