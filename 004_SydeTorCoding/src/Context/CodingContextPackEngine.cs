/*
 * Builds a context pack for a workspace by giving a new ContextPackEngine a single lane over the
 * workspace's markdown files. The lane walks the files under the root in a fixed order and splits
 * each file into heading sections. Each section that contains at least one query term becomes an
 * item, scored by the share of terms it contains. Each file with a matching section becomes a
 * source versioned by the SHA-256 digest of its bytes. The revalidation service uses the same
 * Digest to compare against that version.
 */
using System.Security.Cryptography;
using SydeTor.Abstractions.Context;
using SydeTor.Knowledge;

namespace SydeTor.Coding.Context;

/// <summary>
/// The shared context engine over one workspace: the markdown files and skills under its root,
/// cut into heading sections and ranked by the query's terms, assembled, trimmed and audited by
/// the knowledge <see cref="ContextPackEngine"/>.
/// </summary>
public sealed class CodingContextPackEngine : ICodingContextPackEngine
{
    /// <summary>The purpose every pack of this engine carries.</summary>
    public const string Purpose = "coding-turn";

    /// <inheritdoc />
    public Task<ContextPack> BuildAsync(string workspaceRoot, string query, CodingContextEngineOptions options,
        CancellationToken ct = default)
    {
        // The root is made absolute, so relative paths, source ids and Uri values all come from
        // one absolute base. A new engine is created on each call, so no state carries over
        // between builds.
        var engine = new ContextPackEngine([new MarkdownLane(Path.GetFullPath(workspaceRoot), options.MaxMarkdownFileBytes)]);
        return engine.BuildContextPackAsync(new ContextPackRequest { Query = query, Purpose = Purpose, Audience = "coding" }, ct);
    }

    /// <summary>SHA-256 of a file's bytes, the version a source is revalidated against.</summary>
    internal static string Digest(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>The source kind of a markdown file: a skill's SKILL.md, otherwise markdown.</summary>
    internal static string KindOf(string path) =>
        string.Equals(Path.GetFileName(path), "SKILL.md", StringComparison.OrdinalIgnoreCase) ? "skill" : "markdown";

    private sealed class MarkdownLane(string root, long maxFileBytes) : IContextRetrievalLane
    {
        /// <summary>
        /// Caps the number of files visited in walk order. Files later skipped for size still count
        /// toward the cap.
        /// </summary>
        private const int MaxFiles = 2000;
        /// <summary>
        /// Caps only the stored item text; a section's hits are counted over its full text.
        /// </summary>
        private const int MaxSectionCharacters = 4000;
        private static readonly HashSet<string> SkippedDirectories = new(StringComparer.OrdinalIgnoreCase) { "node_modules", "bin", "obj" };

        public string Name => "workspace-markdown";
        public int Phase => 0;
        public int Order => 0;

        public async Task CollectAsync(ContextLaneExecutionContext context, CancellationToken ct = default)
        {
            // Lowercases the query, splits it on anything that is not a letter or digit, keeps
            // terms of three or more characters and removes duplicates. For example, "Fix the DB
            // login" gives "fix", "the" and "login".
            var terms = System.Text.RegularExpressions.Regex.Split(context.Request.Query.ToLowerInvariant(), @"[^\p{L}\p{Nd}]+")
                .Where(static t => t.Length >= 3).Distinct().ToArray();
            // With no usable terms or no root folder, the lane adds nothing.
            if (terms.Length == 0 || !Directory.Exists(root)) return;
            foreach (var path in Files(root).Take(MaxFiles))
            {
                ct.ThrowIfCancellationRequested();
                var info = new FileInfo(path);
                // Oversized files are skipped before they are read. Revalidation applies the same
                // size bound.
                if (info.Length > maxFileBytes) continue;
                var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
                // Forward slashes give the same source id on every operating system.
                var relative = Path.GetRelativePath(root, path).Replace('\\', '/');
                var sourceId = "file:" + relative;
                var kind = KindOf(path);
                var found = 0;
                // The index is the section's position within its file, so item ids such as
                // "file:docs/a.md#2" are unique.
                foreach (var (section, index) in Sections(System.Text.Encoding.UTF8.GetString(bytes)).Select((s, i) => (s, i)))
                {
                    var lower = section.ToLowerInvariant();
                    // Matching is by substring, so "log" matches "login". Relevance is hits
                    // divided by term count: 2 of 4 terms gives 0.5.
                    var hits = terms.Count(lower.Contains);
                    if (hits == 0) continue;
                    found++;
                    context.Items.Add(new ContextItem
                    {
                        Id = sourceId + "#" + index, Kind = kind,
                        Text = section.Length > MaxSectionCharacters ? section[..MaxSectionCharacters] : section,
                        SourceIds = [sourceId], Relevance = (double)hits / terms.Length, Confidence = 1,
                        ObservedAt = info.LastWriteTimeUtc
                    });
                }
                // A file becomes a source only if at least one of its sections matched. Its
                // version is the digest of the same bytes the sections came from.
                if (found > 0)
                    context.Sources.Add(new ContextSource
                    {
                        Id = sourceId, Kind = kind, Title = relative, Uri = path, RecordId = relative,
                        ObservedAt = info.LastWriteTimeUtc, SourceVersion = Digest(bytes)
                    });
            }
        }

        /// <summary>
        /// Walks depth-first. A folder's files come before its subfolders, and each level is sorted
        /// by ordinal order, so the MaxFiles cut always lands at the same place.
        /// </summary>
        private static IEnumerable<string> Files(string directory)
        {
            foreach (var file in Directory.EnumerateFiles(directory)
                         .Where(static f => f.EndsWith(".md", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".markdown", StringComparison.OrdinalIgnoreCase))
                         .Order(StringComparer.Ordinal))
                yield return file;
            foreach (var sub in Directory.EnumerateDirectories(directory).Order(StringComparer.Ordinal))
            {
                // Linked folders are not followed, so a link pointing back up the tree cannot
                // recurse.
                var name = Path.GetFileName(sub);
                // Hidden folders (.git), dependencies and build output hold no project knowledge.
                if (name.StartsWith('.') || SkippedDirectories.Contains(name) || new DirectoryInfo(sub).LinkTarget is not null) continue;
                foreach (var file in Files(sub)) yield return file;
            }
        }

        /// <summary>Splits a document before each heading line.</summary>
        private static IEnumerable<string> Sections(string text)
        {
            // A '#' line starts a new section only once the current section has some non-blank
            // content. Consecutive headings therefore stay together, and no section is empty.
            var current = new System.Text.StringBuilder();
            foreach (var line in text.Split('\n'))
            {
                if (line.StartsWith('#') && current.ToString().Trim().Length > 0)
                {
                    yield return current.ToString().Trim();
                    current.Clear();
                }
                // Trailing carriage returns are removed, so files with CRLF line endings split the
                // same way as LF files.
                current.Append(line.TrimEnd('\r')).Append('\n');
            }
            // Yields the final section; a file that is only whitespace yields nothing.
            if (current.ToString().Trim().Length > 0) yield return current.ToString().Trim();
        }
    }
}
