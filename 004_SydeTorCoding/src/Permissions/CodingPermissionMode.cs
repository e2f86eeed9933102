namespace SydeTor.Coding.Permissions;

/// <summary>
/// How much a turn asks before its tools act, loosest first. <see cref="Default"/>,
/// <see cref="Never"/> (the legacy "no approval"), <see cref="Allow"/>, <see cref="ReadOnly"/> (the
/// mode rules are read under, where only a deny rule refuses) and <see cref="Shared"/> (no mode of the
/// turn's own) all read as <see cref="Auto"/>, as does <see cref="Automatic"/>; <see cref="Balanced"/> reads
/// as <see cref="AskRisky"/>, <see cref="Strict"/> and <see cref="Cautious"/> as <see cref="Ask"/>, so the
/// stricter of two modes is the larger value.
/// </summary>
public enum CodingPermissionMode
{
    /// <summary>Tools run without asking; the deny rules still apply.</summary>
    Auto = 0,

    /// <summary>Calls that change the workspace, run processes or reach out ask first.</summary>
    AskRisky = 1,

    /// <summary>Every call that is not read-only asks first.</summary>
    Ask = 2,

    Default = Auto,
    Never = Auto,
    Shared = Auto,
    Autonomous = Auto,
    Guided = Auto,
    Allow = Auto,
    ReadOnly = Auto,
    Strict = Ask,
    Automatic = Auto,
    Balanced = AskRisky,
    Cautious = Ask,

    /// <summary>The names the chat screen's approval toggle cycles through: ask for risky calls, ask for all, never ask.</summary>
    Normal = AskRisky,
    Safety = Ask,
    Yolo = Auto
}
