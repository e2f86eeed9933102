namespace SydeTor.Coding.Routing;

/// <summary>
/// Where a lane's model runs, as far as the lane's reviewed endpoint tells. Local, Remote and Cloud
/// are the same places under the names the route status view uses.
/// </summary>
public enum CodingModelLocation
{
    /// <summary>Nothing reviewed says where the model runs.</summary>
    Unknown,

    /// <summary>The provider's own built-in service, with no endpoint of the user's.</summary>
    BuiltIn,

    /// <summary>A server on this computer (a loopback address).</summary>
    ThisComputer,

    /// <summary>A server the user runs elsewhere (a private-network or self-hosted address).</summary>
    SelfOwned,

    /// <summary>A hosted service on the internet.</summary>
    ExternalService,

    /// <summary>Same as <see cref="ThisComputer"/>.</summary>
    Local = ThisComputer,

    /// <summary>Same as <see cref="SelfOwned"/>.</summary>
    Remote = SelfOwned,

    /// <summary>Same as <see cref="ExternalService"/>.</summary>
    Cloud = ExternalService,
}
