namespace SydeTor.Coding.Projects;

/// <summary>What an entry of the app library is. Entries stored before the kind existed read as managed apps.</summary>
public enum CodingProjectKind
{
    /// <summary>An app that MileVan created and builds in chat.</summary>
    ManagedApp = 0,

    /// <summary>An existing project folder added to the library.</summary>
    Project = 1,

    /// <summary>A task's working tree previewed as a web app.</summary>
    Web = 2
}
