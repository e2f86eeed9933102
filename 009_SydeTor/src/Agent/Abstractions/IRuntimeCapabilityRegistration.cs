namespace SydeTor.Agent.Abstractions;

/// <summary>
/// Marks a hosted service whose only start-up work is registering tools in the
/// <see cref="ICapabilityCatalog"/>; a host built only to list tools keeps these and drops the others.
/// </summary>
public interface IRuntimeCapabilityRegistration;
