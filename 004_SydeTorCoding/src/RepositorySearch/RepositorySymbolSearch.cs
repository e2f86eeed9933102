/*
 * Answers C# symbol queries for one project in a Git checkout without building it. LoadAsync lists
 * the project's .cs files through Git and parses them. It adds default global usings when the
 * project file enables implicit usings, compiles against reference assemblies loaded once per
 * process, and hashes the files into a fingerprint that forms the revision. SearchAsync finds
 * declarations by name. NavigateAsync and ValidateOpenAsync reload the project through
 * LoadCurrentAsync and stop unless the new revision equals the one from an earlier result. Each
 * public method calls the caller's validate callback before and after its work.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using SydeTor.Abstractions.Processes;

namespace SydeTor.Coding.RepositorySearch;

/// <summary>
/// C# symbol search over one project's saved files: they are compiled in memory against the installed .NET
/// reference pack (nothing is built or run), declarations are found by name, and a hit leads to its symbol's
/// declarations or uses. Every result names the revision it read, and a later step refuses a changed source.
/// </summary>
public sealed class RepositorySymbolSearch(string cacheRoot)
{
    /// <summary>
    /// At most 100 project paths are returned; More reports the rest.
    /// </summary>
    private const int MaxProjects = 100;
    /// <summary>
    /// A project with more than 2000 listed .cs files is refused outright, not truncated.
    /// </summary>
    private const int MaxSourceFiles = 2_000;
    /// <summary>
    /// A source file over 512 KiB is left out of the compilation and out of the fingerprint.
    /// </summary>
    private const long MaxFileBytes = 512 * 1024;
    /// <summary>
    /// At most 200 distinct hits are returned per result.
    /// </summary>
    private const int MaxHits = 200;
    /// <summary>
    /// Lazy, so the reference assemblies are located and loaded only on the first compile and then
    /// shared by every instance for the life of the process.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<MetadataReference>> References = new(LoadReferences);

    /// <summary>Every C# project file Git lists in the checkout (tracked or not ignored).</summary>
    public async Task<RepositoryCSharpProjects> ListProjectsAsync(CodingWorkspace workspace, Func<CancellationToken, Task> validate, CancellationToken ct)
    {
        await validate(ct).ConfigureAwait(false);
        var source = await RepositoryFileIndex.ReadSourceAsync(workspace, ct).ConfigureAwait(false);
        // The listing is already in ordinal path order, so the first 100 projects in that order
        // are kept.
        var projects = (await ListFilesAsync(source.WorkingRoot, ct).ConfigureAwait(false))
            .Where(path => path.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)).ToList();
        await validate(ct).ConfigureAwait(false);
        return new(projects.Take(MaxProjects).ToList(), projects.Count > MaxProjects);
    }

    /// <summary>Declarations in the project whose name contains <paramref name="query"/> (letter case aside).</summary>
    public async Task<RepositorySymbolResult> SearchAsync(CodingWorkspace workspace, string projectPath, string query,
        Func<CancellationToken, Task> validate, CancellationToken ct)
    {
        var name = query?.Trim() ?? "";
        // An empty or whitespace query is refused before anything is read or compiled.
        if (name.Length == 0) throw new InvalidOperationException("Enter a C# symbol name.");
        var project = await LoadAsync(workspace, projectPath, validate, ct).ConfigureAwait(false);
        var hits = new List<RepositorySymbolHit>();
        foreach (var tree in project.Compilation.SyntaxTrees)
        {
            ct.ThrowIfCancellationRequested();
            var model = project.Compilation.GetSemanticModel(tree);
            foreach (var node in (await tree.GetRootAsync(ct).ConfigureAwait(false)).DescendantNodes())
            {
                // Variable declarators are included so each name in a field or local declaration
                // is checked on its own. Namespace declarations are skipped. The name test is a
                // case-insensitive substring match.
                if (node is not (MemberDeclarationSyntax or VariableDeclaratorSyntax or EnumMemberDeclarationSyntax) || node is NamespaceDeclarationSyntax or FileScopedNamespaceDeclarationSyntax
                    || model.GetDeclaredSymbol(node, ct) is not { } symbol || !symbol.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Only a location inside this node is used, so a partial type declared in several
                // places gives one hit per declaring node.
                var location = symbol.Locations.FirstOrDefault(l => l.SourceTree == tree && node.Span.Contains(l.SourceSpan));
                if (location is not null) hits.Add(Hit(symbol, RepositorySymbolRole.Definition, location));
            }
        }
        await validate(ct).ConfigureAwait(false);
        return project.Result(hits);
    }

    /// <summary>The declarations, or every use, of the symbol at <paramref name="location"/> in the revision that was searched.</summary>
    public async Task<RepositorySymbolResult> NavigateAsync(CodingWorkspace workspace, RepositorySymbolRevision revision, RepositorySymbolLocation? location,
        RepositorySymbolAction action, Func<CancellationToken, Task> validate, CancellationToken ct)
    {
        if (location is null) throw new InvalidOperationException("Choose a symbol first.");
        var project = await LoadCurrentAsync(workspace, revision, validate, ct).ConfigureAwait(false);
        var symbol = SymbolAt(project.Compilation, location, ct) ?? throw new InvalidOperationException("No C# symbol is at this location.");
        var hits = new List<RepositorySymbolHit>();
        if (action == RepositorySymbolAction.Definition)
            hits.AddRange(symbol.Locations.Where(l => l.IsInSource).Select(l => Hit(symbol, RepositorySymbolRole.Definition, l)));
        else
        {
            // Finding uses requires a compilation with no errors.
            if (project.HasErrors) throw new InvalidOperationException("Fix the project's compiler errors to find references.");
            foreach (var tree in project.Compilation.SyntaxTrees)
            {
                var model = project.Compilation.GetSemanticModel(tree);
                // Each simple or generic name is bound. Comparing original definitions lets uses
                // with any type arguments match a generic declaration. Declaring names are tokens
                // rather than SimpleNameSyntax, so declarations are not listed as uses.
                foreach (var id in (await tree.GetRootAsync(ct).ConfigureAwait(false)).DescendantNodes().OfType<SimpleNameSyntax>())
                {
                    ct.ThrowIfCancellationRequested();
                    // The hit keeps the used symbol, so its signature shows the form found at that
                    // use.
                    if (model.GetSymbolInfo(id, ct).Symbol is { } used && SymbolEqualityComparer.Default.Equals(used.OriginalDefinition, symbol.OriginalDefinition))
                        hits.Add(Hit(used, RepositorySymbolRole.Reference, id.Identifier.GetLocation()));
                }
            }
        }
        await validate(ct).ConfigureAwait(false);
        return project.Result(hits);
    }

    /// <summary>The full path of <paramref name="location"/>'s file, while the project's saved source is still the revision shown.</summary>
    public async Task<string> ValidateOpenAsync(CodingWorkspace workspace, RepositorySymbolRevision revision, RepositorySymbolLocation location,
        Func<CancellationToken, Task> validate, CancellationToken ct)
    {
        var project = await LoadCurrentAsync(workspace, revision, validate, ct).ConfigureAwait(false);
        // Tree paths are the relative paths given at parse, so only a file of this project's
        // listing can be opened. The synthesized global-usings tree has an empty path.
        if (!project.Compilation.SyntaxTrees.Any(t => t.FilePath == location.Path))
            throw new InvalidOperationException("The location is not in this project's saved source.");
        var path = Path.GetFullPath(Path.Combine(project.Revision.Source.WorkingRoot, location.Path));
        await validate(ct).ConfigureAwait(false);
        return path;
    }

    private async Task<Project> LoadCurrentAsync(CodingWorkspace workspace, RepositorySymbolRevision revision, Func<CancellationToken, Task> validate, CancellationToken ct)
    {
        var project = await LoadAsync(workspace, revision.ProjectPath, validate, ct).ConfigureAwait(false);
        // Records compare by value, so any difference in key, root, branch, commit, project path
        // or fingerprint refuses the earlier result.
        return project.Revision == revision ? project
            : throw new InvalidOperationException("The saved C# source changed. Search again.");
    }

    /// <summary>Reads the project's saved C# files (under its folder, not generated) and compiles them in memory.</summary>
    private async Task<Project> LoadAsync(CodingWorkspace workspace, string projectPath, Func<CancellationToken, Task> validate, CancellationToken ct)
    {
        await validate(ct).ConfigureAwait(false);
        var source = await RepositoryFileIndex.ReadSourceAsync(workspace, ct).ConfigureAwait(false);
        var listed = await ListFilesAsync(source.WorkingRoot, ct).ConfigureAwait(false);
        // The project must be both listed by Git and end in .csproj.
        if (!listed.Contains(projectPath, StringComparer.Ordinal) || !projectPath.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose a C# project of this working folder.");
        // Example: "src/App/App.csproj" gives "src/App/", so every listed .cs file under src/App,
        // including deeper folders, is compiled. A project at the top gives "", which takes every
        // .cs file.
        var folder = projectPath.Contains('/') ? projectPath[..(projectPath.LastIndexOf('/') + 1)] : "";
        var files = listed.Where(p => p.StartsWith(folder, StringComparison.Ordinal) && p.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)).ToList();
        if (files.Count > MaxSourceFiles) throw new InvalidOperationException($"The project has more than {MaxSourceFiles} C# files.");

        var trees = new List<SyntaxTree>();
        var fingerprint = new StringBuilder();
        var parse = new CSharpParseOptions(LanguageVersion.Preview);
        foreach (var path in files)
        {
            ct.ThrowIfCancellationRequested();
            var full = Path.Combine(source.WorkingRoot, path);
            var info = new FileInfo(full);
            // Missing, linked or oversized files are skipped silently and leave no trace in the
            // fingerprint.
            if (!info.Exists || info.LinkTarget is not null || info.Length > MaxFileBytes) continue;
            var bytes = await File.ReadAllBytesAsync(full, ct).ConfigureAwait(false);
            // Files that are not NUL-free valid UTF-8 are skipped the same way.
            if (!RepositoryFileIndex.IsText(bytes)) continue;
            // Fingerprint lines follow the sorted listing, so the same files with the same bytes
            // always give the same fingerprint.
            fingerprint.Append(path).Append('\0').Append(Convert.ToHexString(SHA256.HashData(bytes))).Append('\n');
            // The relative path becomes the tree's file path. Hit reports it, and
            // ValidateOpenAsync and SymbolAt look trees up by it.
            trees.Add(CSharpSyntaxTree.ParseText(SourceText.From(bytes, bytes.Length, Encoding.UTF8), parse, path, ct));
        }
        // SDK projects with implicit usings compile with the default global usings, which no saved file holds.
        var projectText = await File.ReadAllTextAsync(Path.Combine(source.WorkingRoot, projectPath), ct).ConfigureAwait(false);
        // Only this exact element text, letter case aside, adds the usings.
        if (projectText.Contains("<ImplicitUsings>enable</ImplicitUsings>", StringComparison.OrdinalIgnoreCase))
            trees.Add(CSharpSyntaxTree.ParseText(
                "global using System; global using System.Collections.Generic; global using System.IO; global using System.Linq; "
                + "global using System.Net.Http; global using System.Threading; global using System.Threading.Tasks;", parse, "", cancellationToken: ct));
        // Library output needs no entry point. Nullable is enabled so signatures show annotations.
        var compilation = CSharpCompilation.Create("SymbolSearch", trees, References.Value,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Enable));
        // Errors are computed once here. Searching and finding declarations still work with
        // errors; finding uses does not.
        var errors = compilation.GetDiagnostics(ct).Any(d => d.Severity == DiagnosticSeverity.Error);
        await validate(ct).ConfigureAwait(false);
        var revision = new RepositorySymbolRevision(source, projectPath,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint.ToString()))));
        return new(revision, compilation, trees.Count(t => t.FilePath.Length > 0), errors);
    }

    /// <summary>Tracked and unignored files, leaving out generated folders and the index cache.</summary>
    private async Task<IReadOnlyList<string>> ListFilesAsync(string root, CancellationToken ct)
    {
        // A trailing separator keeps the prefix test to paths inside the cache folder.
        var cache = Path.TrimEndingDirectorySeparator(PhysicalPathIdentity.Resolve(cacheRoot)) + Path.DirectorySeparatorChar;
        // Tracked files plus untracked unignored ones; a path reported by both is kept once. Only
        // generated folders are filtered here, not generated suffixes.
        return (await RepositoryFileIndex.ListAsync(root, ct, "ls-files", "-z", "--cached", "--others", "--exclude-standard").ConfigureAwait(false))
            .Where(path => !path.Split('/').Any(RepositoryFileIndex.GeneratedFolders.Contains)
                && !Path.Combine(root, path).StartsWith(cache, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
    }

    private static ISymbol? SymbolAt(Compilation compilation, RepositorySymbolLocation location, CancellationToken ct)
    {
        var tree = compilation.SyntaxTrees.FirstOrDefault(t => t.FilePath == location.Path);
        var text = tree?.GetText(ct);
        // A missing tree or an out-of-range line returns null, which NavigateAsync turns into "No
        // C# symbol".
        if (tree is null || text is null || location.Line < 1 || location.Line > text.Lines.Count) return null;
        var line = text.Lines[location.Line - 1];
        // Converts to a text offset. Example: a line starting at offset 100 with column 5 gives
        // 104. A column below 1 counts as 1, and a column past the end clamps to the line end.
        var position = Math.Min(line.Start + Math.Max(0, location.Column - 1), line.End);
        var model = compilation.GetSemanticModel(tree);
        // Walks up from the token's parent and returns the first declared or bound symbol. A
        // position inside a body but not on a name can therefore return the enclosing member.
        for (var node = tree.GetRoot(ct).FindToken(position).Parent; node is not null; node = node.Parent)
            if ((model.GetDeclaredSymbol(node, ct) ?? model.GetSymbolInfo(node, ct).Symbol) is { } symbol)
                return symbol;
        return null;
    }

    private static RepositorySymbolHit Hit(ISymbol symbol, RepositorySymbolRole role, Location location)
    {
        var span = location.GetLineSpan();
        // Line and column are made 1-based, and the path is the tree's relative path. Namespaces,
        // locals and parameters are marked as not offering a references search.
        return new(symbol.Name, symbol.ToDisplayString(SymbolDisplayFormat.CSharpShortErrorMessageFormat), role,
            new(span.Path, span.StartLinePosition.Line + 1, span.StartLinePosition.Character + 1),
            symbol.Kind is not (SymbolKind.Namespace or SymbolKind.Local or SymbolKind.Parameter));
    }

    /// <summary>
    /// The reference assemblies of the newest installed Microsoft.NETCore.App reference pack; without one, the
    /// running framework's own assemblies.
    /// </summary>
    private static IReadOnlyList<MetadataReference> LoadReferences()
    {
        // Three levels above the runtime folder, for example from
        // ".../dotnet/shared/Microsoft.NETCore.App/<version>/" to ".../dotnet".
        var dotnet = Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "..", "..", ".."));
        var pack = Path.Combine(dotnet, "packs", "Microsoft.NETCore.App.Ref");
        var folder = Directory.Exists(pack)
            ? Directory.EnumerateDirectories(pack).OrderByDescending(d => Version.TryParse(Path.GetFileName(d).Split('-')[0], out var v) ? v : new Version())
                .SelectMany(d => Directory.Exists(Path.Combine(d, "ref")) ? Directory.EnumerateDirectories(Path.Combine(d, "ref")) : [])
                .FirstOrDefault()
            : null;
        var files = folder is not null
            ? Directory.EnumerateFiles(folder, "*.dll")
            : ((AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string) ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Where(f => Path.GetFileName(f).StartsWith("System", StringComparison.Ordinal) || Path.GetFileName(f) is "mscorlib.dll" or "netstandard.dll");
        return files.Select(f => (MetadataReference)MetadataReference.CreateFromFile(f)).ToList();
    }

    private sealed record Project(RepositorySymbolRevision Revision, CSharpCompilation Compilation, int SourceFiles, bool HasErrors)
    {
        public RepositorySymbolResult Result(List<RepositorySymbolHit> hits)
        {
            // Record equality collapses identical hits found more than once before the 200 cap is
            // applied.
            var distinct = hits.Distinct().ToList();
            return new(Revision, DateTimeOffset.UtcNow, SourceFiles, HasErrors, distinct.Take(MaxHits).ToList(), distinct.Count > MaxHits);
        }
    }
}
