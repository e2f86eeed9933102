namespace MileVan.Hosting;

public sealed partial class FileTranscriptJournal
{
    private FileTaskOwnership? _ownership;

    /// <summary>The task ownership of the data folder these journals live in, as the other
    /// file-backed task stores hold it; created on first use.</summary>
    internal FileTaskOwnership Ownership => _ownership ??= new FileTaskOwnership(_paths);
}
