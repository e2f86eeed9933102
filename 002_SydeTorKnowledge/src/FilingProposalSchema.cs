/*
 * Builds a JSON schema for FilingProposal from its .NET shape using the web serializer options,
 * then edits individual property nodes. The transform callback runs once per schema node. For a
 * few known (declaring type, property) pairs it pins string values to a fixed enum and attaches
 * model-facing descriptions. Every other node is returned unchanged.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Schema;

namespace SydeTor.Knowledge;

public static class FilingProposalSchema
{
    public static JsonNode Create() => JsonSchemaExporter.GetJsonSchemaAsNode(
        System.Text.Json.JsonSerializerOptions.Web,
        typeof(FilingProposal),
        new JsonSchemaExporterOptions
        {
            TransformSchemaNode = (context, schema) =>
            {
                // Root and non-property nodes have no PropertyInfo, so declaring and property stay
                // null and no case below matches.
                var declaring = context.PropertyInfo?.DeclaringType;
                // Matching uses the CLR property name such as "Kind", not the camelCased JSON name
                // that the web options emit.
                var property = (context.PropertyInfo?.AttributeProvider as System.Reflection.PropertyInfo)?.Name;
                // The first arm's explicit new[] gives the switch a string[] type, so the
                // bracketed lists in later arms also become string arrays. The category list is
                // read from FilingPreparation.RequiredCategories each time Create runs.
                var enumeration = (declaring, property) switch
                {
                    (var type, "Kind") when type == typeof(FilingCitation) => new[] { "evidence", "authority" },
                    (var type, "Kind") when type == typeof(FilingParagraph) => ["fact", "argument", "request", "formal"],
                    (var type, "Conclusion") when type == typeof(FilingRequirement) => ["satisfied", "not-applicable", "unresolved"],
                    (var type, "Category") when type == typeof(FilingRequirement) => FilingPreparation.RequiredCategories.ToArray(),
                    (var type, "Disposition") when type == typeof(FilingCollectionDecision) => ["excluded", "duplicate", "unresolved"],
                    _ => null
                };
                if (enumeration is not null)
                {
                    // Assigning the key replaces any enum the exporter already produced for this
                    // node.
                    schema["enum"] = new JsonArray(enumeration.Select(value => JsonValue.Create(value)).ToArray());
                }
                // Citation Source and Quote get descriptions that tie a citation to an exact
                // original passage, its offsets and its version.
                if (declaring == typeof(FilingCitation))
                {
                    if (property == "Source")
                    {
                        schema["description"] = "Copy the exact original passage SourceId from the completed evidence review, or the fetched legal authority URL. Do not substitute a search alias or display title.";
                    }
                    if (property == "Quote")
                    {
                        schema["description"] = "Exact original text from Start inclusive through End exclusive; offsets and Version must come from that same original. Do not paraphrase or combine separated passages.";
                    }
                }
                if ((declaring == typeof(FilingCollectionDecision) && property == "Source"))
                {
                    schema["description"] = "Exact attachment source identity from the current collection inventory. Reuse verified collection groups and representative decisions; do not invent identities for missing files.";
                }
                // Requirement conclusions and collection dispositions share one description,
                // because both offer "unresolved" as the value for cases the record cannot settle.
                if ((declaring == typeof(FilingRequirement) && property == "Conclusion") || (declaring == typeof(FilingCollectionDecision) && property == "Disposition"))
                {
                    schema["description"] = "Use unresolved when the record cannot establish completion. This preserves a provisional draft and blocks a passing filing check.";
                }
                return schema;
            }
        });
}
