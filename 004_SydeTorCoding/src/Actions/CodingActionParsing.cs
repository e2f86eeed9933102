namespace SydeTor.Coding.Actions;

/// <summary>The words an action's settings are shown in.</summary>
public static class CodingActionParsing
{
    /// <summary>When a placed action is offered, in words: "always" or "after commits or pushes".</summary>
    public static string FormatCondition(CodingActionCondition condition) => condition switch
    {
        CodingActionCondition.AfterCommitsOrPushes => "after commits or pushes",
        _ => "always",
    };
}
