namespace SydeTor.Coding.Commands;

/// <summary>What a project command is for.</summary>
public enum ProjectCommandPurpose
{
    Build = 0,
    Run = 1,
    Test = 2
}
