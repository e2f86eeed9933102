namespace SydeTor.Coding.Permissions;

/// <summary>A policy's verdict on one tool call, with the reason when it does not simply run.</summary>
public sealed record CodingPermissionDecision(CodingPermissionVerdict Verdict, string? Reason)
{
    /// <summary>Whether the call runs without anyone being asked.</summary>
    public bool Runs => Verdict == CodingPermissionVerdict.Allow;
}
