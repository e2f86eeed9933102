using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Abstractions;

/// <summary>The tools the agent can be offered; registrations replace an earlier tool of the same id.</summary>
public interface ICapabilityCatalog
{
    void Register(ToolDescriptor descriptor);

    /// <summary>Withdraws the tool of this id; false when none is registered.</summary>
    bool Unregister(string toolId);

    /// <summary>A snapshot of every registered tool, in registration order.</summary>
    IReadOnlyList<ToolDescriptor> All();
}
