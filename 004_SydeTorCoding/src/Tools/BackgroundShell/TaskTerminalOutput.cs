namespace SydeTor.Coding.Tools.BackgroundShell;

/// <summary>One page of terminal output read from a cursor.</summary>
/// <param name="Bytes">The bytes written after the cursor.</param>
/// <param name="Next">The cursor to read the following page from.</param>
/// <param name="ReplayTruncated">True when output after the cursor had already been dropped, so the page starts later.</param>
public sealed record TaskTerminalOutput(byte[] Bytes, long Next, bool ReplayTruncated);
