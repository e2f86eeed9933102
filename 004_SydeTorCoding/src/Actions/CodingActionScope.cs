namespace SydeTor.Coding.Actions;

/// <summary>Where an action is kept: the user's data folder (Global) or the repository's <c>.milevan/actions</c> (Project).</summary>
public enum CodingActionScope
{
    Global,
    Project
}
