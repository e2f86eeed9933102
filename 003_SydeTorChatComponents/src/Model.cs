/*
 * Declares the enums that chat components use for tool-call cards and results, icons, notice
 * action styles and diff line kinds; they carry no behavior.
 */
namespace SydeTor.Chat.Components;

public enum ToolResultDisplay
{
    Parsed,
    Raw
}

public enum ToolCallCardState
{
    Running,
    Completed,
    Failed,
    /// <summary>
    /// Blocked below shares this value, so equality checks and switches cannot tell the two names
    /// apart.
    /// </summary>
    Unknown,
    /// <summary>The name the transcript gives <see cref="Unknown"/>: a call that never reported an end.</summary>
    Blocked = Unknown
}

public enum ChatIcon
{
    ToolRunning,
    ToolCompleted,
    ToolFailed,
    ToolUnknown,
    Expand,
    Collapse,
    StopStep,
    Reasoning,
    ReasoningActive,
    Permission,
    PermissionApproved,
    PermissionDenied,
    RecoveryFailed,
    RecoveryPaused
}

public enum ChatNoticeActionStyle
{
    Default,
    Primary,
    Ghost,
    Secondary,
    Accent,
    Flexible
}

public enum DiffLineKind
{
    Context,
    Add,
    Delete,
    Hunk,
    Meta
}
