/*
 * Keeps tool descriptors in a list guarded by one lock, with ids compared without regard to case.
 */
using SydeTor.Agent.Abstractions;

namespace SydeTor.Agent.Catalog;

/// <summary>In-memory <see cref="ICapabilityCatalog"/>; tool ids compare without regard to case.</summary>
public sealed class CapabilityCatalog : ICapabilityCatalog
{
    private readonly List<ToolDescriptor> _tools = [];
    private readonly Lock _gate = new();

    public void Register(ToolDescriptor descriptor)
    {
        lock (_gate)
        {
            // Registering "Search" after "search" replaces the entry in place, so the list keeps
            // the order of first registration.
            var index = _tools.FindIndex(t => string.Equals(t.ToolId, descriptor.ToolId, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                _tools[index] = descriptor;
            else
                _tools.Add(descriptor);
        }
    }

    public bool Unregister(string toolId)
    {
        lock (_gate)
            return _tools.RemoveAll(t => string.Equals(t.ToolId, toolId, StringComparison.OrdinalIgnoreCase)) > 0;
    }

    public IReadOnlyList<ToolDescriptor> All()
    {
        // A copy is returned, so callers can enumerate it while other threads register tools.
        lock (_gate)
            return [.. _tools];
    }
}
