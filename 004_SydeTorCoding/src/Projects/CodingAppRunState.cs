/*
 * Lifecycle states of a coding app run, each with a fixed integer value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace SydeTor.Coding.Projects;

public enum CodingAppRunState
{
    Stopped = 0,
    Starting = 1,
    Running = 2,
    Completed = 3,
    Failed = 4
}
