namespace SydeTor.Coding.Projects;

/// <summary>Who may send input to a preview.</summary>
public enum TaskPreviewOwner
{
    /// <summary>The agent (the app's model) holds control.</summary>
    App = 0,

    /// <summary>The person holds control.</summary>
    Human = 1,

    /// <summary>The person took control; the agent's input in flight finishes first.</summary>
    PendingHuman = 2,

    /// <summary>The person returned control; their input in flight finishes first.</summary>
    PendingApp = 3,

    /// <summary>Same as <see cref="App"/>.</summary>
    Agent = App
}
