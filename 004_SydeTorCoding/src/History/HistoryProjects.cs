namespace SydeTor.Coding.History;

/// <summary>How a session's project folder is named to the person.</summary>
public static class HistoryProjects
{
    /// <summary>The folder's own name ("/work/app/" gives "app"), or the path itself when it has none.</summary>
    public static string Name(string project)
    {
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(project));
        return string.IsNullOrEmpty(name) ? project : name;
    }
}
