namespace SydeTor.Agent.Catalog;

/// <summary>What one call of a tool costs the person, from free local work to a paid model or quota.</summary>
public enum ToolCostClass
{
    Free,
    Cheap,
    CheapRead,
    Simple,
    Lookup,
    Variable,
    LongRunning,
    RemoteNetwork,
    Quota,
    Premium,
    Model,
    Delegated
}
