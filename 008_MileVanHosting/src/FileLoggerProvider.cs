using Microsoft.Extensions.Logging;

namespace MileVan.Hosting;

/// <summary>
/// Diagnostic file sink for the interactive host. Log lines are appended to a file so they never
/// touch stdout transcripts.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _path;
    private readonly object _gate = new();

    /// <summary>Creates the provider and ensures its parent directory exists (best-effort).</summary>
    public FileLoggerProvider(string path)
    {
        _path = path;
        // A path with no directory part gives an empty or null directory name and makes this
        // throw; the catch keeps construction from failing, and the first append then fails
        // silently instead.
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); }
        catch { /* logging must never block the host */ }
    }

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <inheritdoc />
    public void Dispose() { /* nothing held open between appends */ }

    private void Write(string line)
    {
        try
        {
            // Serializes appends from every logger of this provider so lines don't interleave;
            // other processes or providers writing the same file are not covered.
            lock (_gate)
            {
                // The file is opened and closed on each line, so Dispose has nothing to release
                // and a deleted or rotated file is recreated on the next write.
                File.AppendAllText(_path, line + Environment.NewLine);
            }
        }
        catch (IOException) { /* swallow: a dropped log line never breaks the host */ }
        catch (UnauthorizedAccessException) { /* swallow */ }
    }

    private sealed class FileLogger : ILogger
    {
        private readonly FileLoggerProvider _owner;
        private readonly string _category;

        public FileLogger(FileLoggerProvider owner, string category)
        {
            _owner = owner;
            _category = category;
        }

        /// <summary>
        /// Scopes are not recorded.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(
            LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Only LogLevel.None is filtered here; any minimum level must come from the logging
            // configuration.
            if (!IsEnabled(logLevel)) return;
            var message = formatter(state, exception);
            // UTC, sortable, category + message. Exception detail goes on following lines (stack traces
            // stay greppable under one leading timestamp).
            _owner.Write($"{DateTime.UtcNow:O} [{logLevel}] {_category}: {message}" +
                (exception is null ? "" : Environment.NewLine + exception));
        }
    }
}
