namespace SydeTor.Coding.RepositorySearch;

/// <summary>Why a repository file was left out of the local file index.</summary>
public enum RepositoryFileExclusion
{
    Ignored,
    Generated,
    Symlink,
    Submodule,
    Binary,
    TooLarge,
    Missing,
    Budget,
    Unreadable,
}
