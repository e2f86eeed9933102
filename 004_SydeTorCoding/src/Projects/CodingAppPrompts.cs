namespace SydeTor.Coding.Projects;

/// <summary>The requests MileVan sends in chat to build an app and to set up how it runs.</summary>
public static class CodingAppPrompts
{
    /// <summary>Asks for the launch plan that Run app and the task preview use.</summary>
    public const string SetupRun =
        "Set up how this app runs. Write .milevan/launch.json in the app's folder as JSON with: " +
        "\"command\" (the program), \"arguments\" (a list), optional \"workingDirectory\" (relative to the app), " +
        "optional \"environment\" (names to values), \"readyWhen\" (\"http\" for a web app, \"exit\" for a command that runs to completion), " +
        "\"url\" (for http: a loopback address such as http://127.0.0.1:{port}/) and optional \"timeoutSeconds\". " +
        "{port} in the arguments, environment or url stands for a free port chosen at each launch. " +
        "Install what the app needs first, and check that the command starts it.";

    /// <summary>Asks to build the new app <paramref name="app"/> in its folder.</summary>
    public static string Create(CodingAppProject app) =>
        $"Build a new app named \"{app.Name}\" in this folder: {app.Description}\n" +
        "Keep every file inside this folder. When it works, " + SetupRun;
}
