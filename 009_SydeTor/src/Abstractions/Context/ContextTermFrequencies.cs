namespace SydeTor.Abstractions.Context;

/// <summary>
/// Corpus document frequencies for the terms of one query, so evidence is weighed by how rare each
/// query term is across the corpus.
/// </summary>
public sealed class ContextTermFrequencies
{
    private readonly IReadOnlyDictionary<string, int> _documentFrequencies;

    /// <param name="documentCount">Documents in the corpus.</param>
    /// <param name="documentFrequencies">For each looked-up term, how many documents hold it.</param>
    public ContextTermFrequencies(int documentCount, IReadOnlyDictionary<string, int> documentFrequencies)
    {
        ArgumentNullException.ThrowIfNull(documentFrequencies);
        DocumentCount = Math.Max(0, documentCount);
        _documentFrequencies = new Dictionary<string, int>(documentFrequencies, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Documents in the corpus.</summary>
    public int DocumentCount { get; }

    /// <summary>Whether there is a corpus to weigh against.</summary>
    public bool HasCorpus => DocumentCount > 0;

    /// <summary>How many documents hold <paramref name="term"/> (0 when unknown).</summary>
    public int DocumentFrequency(string term) =>
        _documentFrequencies.TryGetValue(term, out var frequency) ? Math.Clamp(frequency, 0, DocumentCount) : 0;

    /// <summary>Smoothed inverse document frequency: ln((N + 1) / (df + 1)) + 1, so a rare term weighs more.</summary>
    public double InverseDocumentFrequency(string term) =>
        Math.Log((DocumentCount + 1d) / (DocumentFrequency(term) + 1d)) + 1d;
}
