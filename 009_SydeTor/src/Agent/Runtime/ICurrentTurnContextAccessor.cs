namespace SydeTor.Agent.Runtime;

/// <summary>The turn the current async flow runs; null outside a turn.</summary>
public interface ICurrentTurnContextAccessor
{
    CurrentTurnContext? Current { get; set; }
}
