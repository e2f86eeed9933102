/*
 * Picks a default parent folder under the user's Documents and creates new project folders with a
 * single validated name segment. The internal Create overload can first create the parent, which
 * CodingAppLibraryStore uses for its default apps folder.
 */
namespace MileVan.Hosting.Projects;

public static class ProjectFolders
{
    public static string DefaultParentDirectory
    {
        get
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // When the platform reports no Documents folder, a Documents folder under the user
            // profile is used instead.
            if (string.IsNullOrWhiteSpace(documents))
                documents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
            return Path.GetFullPath(Path.Combine(documents, "Lanverel.Code"));
        }
    }

    public static string Create(string parentDirectory, string name)
        => Create(parentDirectory, name, false);

    internal static string Create(string parentDirectory, string name, bool createParent)
    {
        name = name.Trim();
        // The name must be one plain segment: not blank, not . or .., and free of invalid
        // file-name characters and both separator kinds.
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('/') || name.Contains('\\'))
            throw new ArgumentException("Enter a project name without path separators.", nameof(name));
        var parent = Path.GetFullPath(parentDirectory);
        if (createParent) Directory.CreateDirectory(parent);
        if (!Directory.Exists(parent))
            throw new DirectoryNotFoundException("Choose an existing location for the project.");
        var path = Path.Combine(parent, name);
        // LinkTarget catches a symbolic link whose target is missing, which Path.Exists reports as
        // absent.
        if (Path.Exists(path) || new DirectoryInfo(path).LinkTarget is not null)
            throw new IOException("A file or folder with that name already exists. Choose another name or open the existing folder.");
        Directory.CreateDirectory(path);
        return path;
    }
}
