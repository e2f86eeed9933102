using Security;

namespace MileVan.Hosting.Secrets;

/// <summary>
/// <c>--native-authorization-test &lt;mode&gt;</c>: the child side of the authorization test. In
/// <see cref="PromptMode"/> it reads an account and its password from standard input and asks the system
/// for an authorization with them.
/// </summary>
public static class MacAuthorizationProbeCommand
{
    /// <summary>The mode that asks the system prompt.</summary>
    public const string PromptMode = "prompt";

    /// <summary>0 when the system granted the authorization, 1 when it refused, 2 for an unknown mode.</summary>
    public static int RunNativeMode(string mode)
    {
        if (mode != PromptMode)
        {
            Console.Error.WriteLine("Unknown authorization test mode: " + mode);
            return 2;
        }
        var environment = new AuthorizationEnvironment
        {
            Username = Console.In.ReadLine(),
            Password = Console.In.ReadLine(),
        };
        using var authorization = Authorization.Create(null, environment,
            AuthorizationFlags.InteractionAllowed | AuthorizationFlags.ExtendRights | AuthorizationFlags.PreAuthorize);
        return authorization is null ? 1 : 0;
    }
}
