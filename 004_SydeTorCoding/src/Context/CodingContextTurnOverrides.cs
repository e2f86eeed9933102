using SydeTor.Agent.Runtime;

namespace SydeTor.Coding.Context;

/// <summary>
/// The context-engine switch that a single turn carries (a side-by-side pane's setting), read
/// from the ambient turn; it wins over the host's availability for that turn only.
/// </summary>
public sealed class CodingContextTurnOverrides
{
    /// <summary>The running turn's setting, or null when the turn leaves it to the host.</summary>
    public bool? Current => AsyncLocalCurrentTurnContextAccessor.Ambient?.ContextEngineEnabled;
}
