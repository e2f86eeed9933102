namespace SydeTor.Coding.Projects;

/// <summary>
/// Who controls a preview run, under which epoch (it grows at every hand-over), whether input is in flight,
/// and a sentence for the person.
/// </summary>
public sealed record TaskPreviewControlState(
    TaskPreviewRun Run,
    long Epoch,
    TaskPreviewOwner Owner,
    bool ActionInFlight,
    string Status);
