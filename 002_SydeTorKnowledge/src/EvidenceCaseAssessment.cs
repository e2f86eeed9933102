namespace SydeTor.Knowledge;

public sealed record CaseFindingAssessment(int? FindingId, string Role, string Reason);

public sealed record CaseAssessmentBatch(string ReviewVersion, CaseFindingAssessment[] Assessments);

/// <summary>Case-file bookkeeping for batched evidence assessments: validates each batch and
/// records the roles assigned to every finding.</summary>
public sealed class EvidenceCaseAssessment
{
    /// <summary>
    /// Largest number of assessments one batch may carry.
    /// </summary>
    public const int BatchSize = 40;
    public EvidenceCaseAssessment(int findingCount, string reviewVersion)
    {
        _findingCount = findingCount;
        _reviewVersion = reviewVersion;
        _rolesByFinding = [];
    }

    public int AssessedCount => _rolesByFinding.Count;
    public bool IsAssessed(int id) => _rolesByFinding.ContainsKey(id);
    /// <summary>
    /// This includes findings that also hold other roles.
    /// </summary>
    public IEnumerable<int> Open => _rolesByFinding.Where(pair => pair.Value.Contains("open")).Select(pair => pair.Key);
    /// <summary>
    /// These are findings given more than one distinct role across batches.
    /// </summary>
    public IEnumerable<int> Mixed => _rolesByFinding.Where(pair => pair.Value.Count > 1).Select(pair => pair.Key);

    /// <summary>Validates a batch and folds it into the case file. Returns false (record
    /// unchanged) unless: review-version match, 1..BatchSize distinct in-range indices,
    /// each role ∈ Roles, each reason non-blank.</summary>
    public bool TryInclude(CaseAssessmentBatch? batch)
    {
        // A null batch fails both checks, and an empty or oversized batch is rejected outright.
        if (batch?.ReviewVersion != _reviewVersion
            || batch?.Assessments is not { Length: > 0 and <= BatchSize } records)
            return false;
        // Every record is validated before anything is written, so a rejected batch leaves no
        // partial roles behind.
        var seen = new HashSet<int>();
        foreach (var record in records)
        {
            // A finding repeated within one batch rejects the whole batch. Role names must match
            // exactly, including case.
            if (record?.FindingId is not { } id || id < 0 || id >= _findingCount || !seen.Add(id)
                || !Roles.Contains(record.Role, StringComparer.Ordinal)
                || string.IsNullOrWhiteSpace(record.Reason))
                return false;
        }
        foreach (var record in records)
        {
            var id = record.FindingId!.Value;
            if (!_rolesByFinding.TryGetValue(id, out var roles))
                _rolesByFinding[id] = roles = [];
            // Roles accumulate across batches, so repeating a role for a finding changes nothing,
            // while a new role makes it mixed.
            roles.Add(record.Role);
        }
        return true;
    }

    private readonly int _findingCount;
    private readonly string _reviewVersion;
    private readonly Dictionary<int, HashSet<string>> _rolesByFinding;

    /// <summary>Closed set of roles a finding may be assigned.</summary>
    public static readonly string[] Roles = ["support", "contrary", "context", "open", "immaterial"];
}

public sealed record EvidenceFinding(
    string Proposition,
    string Quote,
    string Stance,
    string? EventDate = null,
    int? QuoteStart = null);
