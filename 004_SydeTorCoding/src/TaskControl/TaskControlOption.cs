namespace SydeTor.Coding.TaskControl;

/// <summary>One route a companion can offer, as the desktop route menu shows it.</summary>
public sealed record TaskControlOption(
    string Key,
    string Label,
    string Subline,
    bool Enabled,
    bool Selectable,
    bool LimitEnabled,
    string DisabledReason,
    string Badge);
