namespace SydeTor.Agent.Runtime;

/// <summary>Who a turn speaks for: how the request reached the agent and the authority it runs under.</summary>
public sealed record AgentCommunicationScope(string Origin, string Authority)
{
    /// <summary>The origin of a request the person made themselves.</summary>
    public const string UserRequestedOrigin = "user-requested";

    /// <summary>A request the person made to the harness named by <paramref name="authority"/> (for example milevan-cli).</summary>
    public static AgentCommunicationScope UserRequested(string authority) => new(UserRequestedOrigin, authority);
}
