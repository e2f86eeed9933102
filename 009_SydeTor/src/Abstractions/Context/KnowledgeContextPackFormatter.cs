using System.Globalization;
using System.Security;
using System.Text;

namespace SydeTor.Abstractions.Context;

/// <summary>Renders a context pack as the tagged text block a model reads.</summary>
public static class KnowledgeContextPackFormatter
{
    /// <summary>
    /// Renders <paramref name="pack"/> inside <c>&lt;tag version="N"&gt;</c>: each item with its kind,
    /// relevance, dates and cited source ids, then the sources. Attribute values and text are
    /// XML-escaped so evidence cannot close the block.
    /// </summary>
    public static string Render(ContextPack pack, string tag, int version)
    {
        ArgumentNullException.ThrowIfNull(pack);
        ArgumentException.ThrowIfNullOrWhiteSpace(tag);
        var text = new StringBuilder();
        text.Append('<').Append(tag).Append(" version=\"").Append(version.ToString(CultureInfo.InvariantCulture))
            .Append("\" purpose=\"").Append(Escape(pack.Purpose)).Append("\" coverage=\"").Append(Escape(pack.Coverage.Status)).Append("\">\n");
        foreach (var item in pack.Items)
        {
            text.Append("<item id=\"").Append(Escape(item.Id)).Append("\" kind=\"").Append(Escape(item.Kind))
                .Append("\" relevance=\"").Append(item.Relevance.ToString("0.00", CultureInfo.InvariantCulture)).Append('"');
            if ((item.EffectiveAt ?? item.ObservedAt) is { } at)
                text.Append(" date=\"").Append(at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('"');
            if (item.SourceIds.Count > 0)
                text.Append(" sources=\"").Append(Escape(string.Join(",", item.SourceIds))).Append('"');
            text.Append(">\n").Append(Escape(item.Text)).Append("\n</item>\n");
        }
        foreach (var source in pack.Sources)
        {
            text.Append("<source id=\"").Append(Escape(source.Id)).Append("\" kind=\"").Append(Escape(source.Kind))
                .Append("\" title=\"").Append(Escape(source.Title)).Append('"');
            if (source.Uri is { Length: > 0 } uri)
                text.Append(" uri=\"").Append(Escape(uri)).Append('"');
            text.Append(" />\n");
        }
        if (pack.Coverage.Gaps.Count > 0)
            text.Append("<gaps>").Append(Escape(string.Join(", ", pack.Coverage.Gaps))).Append("</gaps>\n");
        return text.Append("</").Append(tag).Append(">\n").ToString();
    }

    private static string Escape(string? value) => SecurityElement.Escape(value ?? "") ?? "";
}
