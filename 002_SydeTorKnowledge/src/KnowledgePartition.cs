namespace SydeTor.Knowledge;

/// <summary>The scope every knowledge read and write is confined to: one profile's named partition.</summary>
public readonly record struct KnowledgePartition(Guid ProfileId, string Name);

/// <summary>Identity of a contributing source within a partition: its kind and its record id there.</summary>
public readonly record struct KnowledgeSourceId(string Kind, string RecordId);
