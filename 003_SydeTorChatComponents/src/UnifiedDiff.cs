namespace SydeTor.Chat.Components;

/// <summary>
/// Classifies the lines of a unified diff for display, e.g. to color additions and deletions.
/// </summary>
public static class UnifiedDiff
{
	/// <summary>
	/// Parses a unified diff into classified lines.
	/// </summary>
	/// <remarks>
	/// The <c>diff --git</c>, <c>---</c>, <c>+++</c>, <c>index</c> and other header lines are classified
	/// as <see cref="DiffLineKind.Meta"/> and the <c>@@</c> lines as <see cref="DiffLineKind.Hunk"/>, both
	/// kept as they appear; the visible content of an ordinary line is the line without its leading
	/// <c>+</c>, <c>-</c> or space marker.
	/// </remarks>
	public static IReadOnlyList<DiffLine> Parse(string diff)
	{
		List<DiffLine> lines = [];
		if (string.IsNullOrEmpty(diff))
		{
			return lines;
		}

		// CRLF is folded to LF first so a Windows diff does not leave a trailing carriage return
		// on every line's content.
		string[] raw = diff.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
		int count = raw.Length;
		// A diff ending in a newline splits into a final empty string; dropping it keeps a phantom
		// blank context line out of the result.
		if (count > 0 && raw[count - 1].Length == 0)
		{
			count--;
		}

		// Header detection runs only before the first hunk of each file, so a removed line such as
		// "--- x" inside a hunk stays a deletion.
		bool inHunk = false;
		for (int i = 0; i < count; i++)
		{
			string line = raw[i];

			if (line.StartsWith("diff --git", StringComparison.Ordinal))
			{
				// A new file section ends the previous hunk, so its index and ---/+++ lines are
				// read as headers again.
				inHunk = false;
				lines.Add(new DiffLine(DiffLineKind.Meta, line));
				continue;
			}

			if (line.StartsWith("@@", StringComparison.Ordinal))
			{
				inHunk = true;
				lines.Add(new DiffLine(DiffLineKind.Hunk, line));
				continue;
			}

			// The next and previous lines are passed so that ---/+++ count as headers only as a
			// pair; either one alone falls through to a delete or add.
			if (!inHunk && IsHeaderLine(line, i + 1 < count ? raw[i + 1] : null, i > 0 ? raw[i - 1] : null))
			{
				lines.Add(new DiffLine(DiffLineKind.Meta, line));
				continue;
			}

			// The "\ No newline at end of file" marker and an elided-output footer are kept whole
			// as meta, not as context.
			if (line.StartsWith("\\ ", StringComparison.Ordinal) || IsEllipsisFooter(line))
			{
				lines.Add(new DiffLine(DiffLineKind.Meta, line));
				continue;
			}

			if (line.Length > 0 && line[0] == '+')
			{
				lines.Add(new DiffLine(DiffLineKind.Add, line.Substring(1)));
			}
			else if (line.Length > 0 && line[0] == '-')
			{
				lines.Add(new DiffLine(DiffLineKind.Delete, line.Substring(1)));
			}
			else if (line.Length > 0 && line[0] == ' ')
			{
				lines.Add(new DiffLine(DiffLineKind.Context, line.Substring(1)));
			}
			else
			{
				// An empty line or a line with no marker stays context with its text unchanged, so
				// a diff that lost its leading spaces still renders.
				lines.Add(new DiffLine(DiffLineKind.Context, line));
			}
		}

		return lines;
	}

	/// <summary>
	/// Whether the text looks like a diff (rather than plain reasoning prose) and can be shown as one.
	/// </summary>
	public static bool LooksLikeDiff(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return false;
		}

		int changes = 0;
		// Every non-empty line must be a known diff shape; the first line that is not rejects the
		// whole text.
		foreach (string raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
		{
			if (raw.Length == 0)
			{
				continue;
			}

			switch (raw[0])
			{
				case ' ':
				case '\\':
					continue;
				case '+':
				case '-':
					changes++;
					continue;
				case '@':
					if (raw.StartsWith("@@", StringComparison.Ordinal))
					{
						changes++;
						continue;
					}

					// A lone "@" is not a hunk header; falling out of the switch lets it reach the
					// prose rejection.
					break;
			}

			if (raw.StartsWith("diff ", StringComparison.Ordinal)
				|| raw.StartsWith("index ", StringComparison.Ordinal)
				|| IsEllipsisFooter(raw))
			{
				continue;
			}

			return false;
		}

		// Text with only context, headers or footers is not a diff; for example " a\n b" returns
		// false.
		return changes > 0;
	}

	private static bool IsEllipsisFooter(string line)
	{
		return line.StartsWith("... (", StringComparison.Ordinal) || line.StartsWith("… (", StringComparison.Ordinal);
	}

	/// <summary>
	/// Whether the line is a diff header (outside a hunk): the <c>index</c> lines, the <c>---</c> and
	/// <c>+++</c> file markers, and the extended mode and rename lines.
	/// </summary>
	private static bool IsHeaderLine(string line, string next, string previous)
	{
		if (line.StartsWith("index ", StringComparison.Ordinal)
			|| line.StartsWith("new file mode", StringComparison.Ordinal)
			|| line.StartsWith("deleted file mode", StringComparison.Ordinal)
			|| line.StartsWith("old mode", StringComparison.Ordinal)
			|| line.StartsWith("new mode", StringComparison.Ordinal)
			|| line.StartsWith("similarity index", StringComparison.Ordinal)
			|| line.StartsWith("rename from", StringComparison.Ordinal)
			|| line.StartsWith("rename to", StringComparison.Ordinal)
			|| line.StartsWith("Binary files", StringComparison.Ordinal))
		{
			return true;
		}

		if (line.StartsWith("--- ", StringComparison.Ordinal))
		{
			// "--- " is a header only when "+++ " follows it directly; the last line has no next
			// and never qualifies.
			return next is not null && next.StartsWith("+++ ", StringComparison.Ordinal);
		}

		return line.StartsWith("+++ ", StringComparison.Ordinal)
			&& previous is not null && previous.StartsWith("--- ", StringComparison.Ordinal);
	}
}
