namespace SydeTor.Coding.History;

/// <summary>Where a session matched a search.</summary>
public enum HistoryMatchField
{
    None,
    Title,
    Request,
    Response,
}
