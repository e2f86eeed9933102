using SydeTor.Agent.Catalog;
using SydeTor.Coding.Permissions;

namespace SydeTor.Coding.Projects;

/// <summary>Whether the person's permission policy lets MileVan run an app's launch plan: it runs the app's code, as <c>shell.exec</c> does.</summary>
public static class CodingAppLaunchAuthority
{
    /// <summary>The verdict of <paramref name="policy"/> on running an app's launch plan.</summary>
    public static CodingPermissionDecision Decide(CodingPermissionPolicy policy)
        => policy.Decide("shell.exec", ToolSideEffect.ProcessExec);
}
