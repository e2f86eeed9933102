/*
 * Builds the personal-memory service stack from injected parts. A consolidation service shares the
 * store, options, availability and write gate, and a PersonalMemoryService is layered on top. Tool
 * descriptors are created from that service, with forget and hide requiring a user request. Find
 * matches a tool id ignoring case and returns null if there is none. UserAsked applies the forget
 * or the hide intent check, chosen by the flag.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Agent.Catalog;
using SydeTor.PersonalMemory;

namespace MileVan.Hosting.Memory;

/// <summary>Local-only service naming that keeps consolidation optional but explicit.</summary>
public sealed class MileVanMemoryTools
{
    public MileVanMemoryTools(IPersonalMemoryStore store, PersonalMemoryOptions options,
        IPersonalMemoryAvailability availability, IPersonalMemoryTurnContextProvider turns,
        PersonalMemoryWriteGate gate, ILoggerFactory? loggers = null, TimeProvider? time = null)
    {
        Store = store;
        Turns = turns;
        var consolidation = new MemoryConsolidationService(store, options, availability, null, time,
            loggers?.CreateLogger<MemoryConsolidationService>(), gate);
        Service = new PersonalMemoryService(store, consolidation, options, availability, null, time,
            loggers?.CreateLogger<PersonalMemoryService>());
        // ToList materializes the descriptors once, so later Find calls read a fixed list.
        Descriptors = PersonalMemoryTools.Create(Service, store, turns, new PersonalMemoryToolOptions
        {
            RequireUserRequestForForgetAndHide = true,
        }).ToList();
    }

    public IPersonalMemoryStore Store { get; }
    public IPersonalMemoryTurnContextProvider Turns { get; }
    public PersonalMemoryService Service { get; }
    public IReadOnlyList<ToolDescriptor> Descriptors { get; }

    public ToolDescriptor? Find(string toolId)
        => Descriptors.FirstOrDefault(d => string.Equals(d.ToolId, toolId, StringComparison.OrdinalIgnoreCase));

    public static bool UserAsked(string userMessage, bool forget)
        => forget ? MemoryUserIntent.AsksToForget(userMessage) : MemoryUserIntent.AsksToHide(userMessage);
}
