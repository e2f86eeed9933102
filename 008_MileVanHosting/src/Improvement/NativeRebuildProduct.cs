/*
 * Bundles the names that identify a natively rebuilt product, with one predefined instance, Code.
 * Validate checks that each name is a plain single path component and each environment variable
 * name is an identifier. It throws ArgumentException on the first value that fails.
 */
namespace MileVan.Hosting.Improvement;

public sealed record NativeRebuildProduct(string Project, string BundleName, string ExecutableName, string BuildScript, string HomeEnvironmentVariable, string ArtifactsEnvironmentVariable, string WindowsApp)
{
    public static NativeRebuildProduct Code { get; } = new(
        "MileVan.App", "Lanverel Code.app", "MileVan.App", "build-milevan-macos.sh", "MILEVAN_HOME", "MILEVAN_ARTIFACTS_PATH", "MileVan");

    internal void Validate()
    {
        // Allows ASCII letters, digits, space, hyphen, dot and underscore. "Lanverel Code.app"
        // passes, while "a/b", "." or ".." are rejected.
        foreach (var value in new[] { Project, BundleName, ExecutableName, BuildScript, WindowsApp })
            if (!string.IsNullOrWhiteSpace(value) && value is not ("." or "..")
                && value.All(c => char.IsAsciiLetterOrDigit(c) || c is ' ' or '-' or '.' or '_'))
                continue;
            else throw new ArgumentException("Native rebuild identity must use simple path components.");
        // A name must start with an ASCII letter and then use only letters, digits or underscores,
        // so "MILEVAN_HOME" passes and "1X" fails.
        foreach (var value in new[] { HomeEnvironmentVariable, ArtifactsEnvironmentVariable })
            if (!string.IsNullOrEmpty(value) && char.IsAsciiLetter(value[0]) && value.All(static c => char.IsAsciiLetterOrDigit(c) || c == '_'))
                continue;
            else throw new ArgumentException("Native rebuild environment names must be identifiers.");
    }
}
