/*
 * Kinds of change reported for a background shell, each with a fixed value.
 */
using System.Collections.Concurrent;

namespace SydeTor.Coding.Tools.BackgroundShell;

public enum BackgroundShellChangeKind
{
    Started = 0,
    Output = 1,
    Exited = 2,
    Stopped = 3,
    Removed = 4
}
