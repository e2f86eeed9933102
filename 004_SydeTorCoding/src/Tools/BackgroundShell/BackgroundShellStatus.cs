/*
 * Lifecycle states a background shell can be in, each with a fixed integer value.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SydeTor.Skills;

namespace SydeTor.Coding.Tools.BackgroundShell;

public enum BackgroundShellStatus
{
    Running = 0,
    Exited = 1,
    Stopped = 2,
    Stopping = 3,
    CleanupPending = 4
}
