namespace SydeTor.Coding.Extensions;

/// <summary>Lifecycle hook configuration (Coding:Hooks).</summary>
public sealed class CodingHooksOptions
{
    /// <summary>How many times a stop hook may block a turn from ending before it is ignored.</summary>
    public int MaxStopBlocks { get; set; } = 3;

    /// <summary>Seconds one hook command may run at one event.</summary>
    public int TimeoutSeconds { get; set; } = 60;

    /// <summary>Command run when a turn is about to stop, or null for none.</summary>
    public string? StopHook { get; set; }

    /// <summary>The user's hooks, one entry per event, matcher and command.</summary>
    public List<CodingHookConfiguration> Entries { get; set; } = [];

    /// <summary>Every configured hook: the entries, then <see cref="StopHook"/> as a Stop hook.</summary>
    public IEnumerable<CodingHookConfiguration> All()
        => string.IsNullOrWhiteSpace(StopHook)
            ? Entries
            : Entries.Append(new CodingHookConfiguration { Event = CodingHookEvent.Stop, Command = StopHook });
}
