using MileVan.Hosting;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Ide;

namespace MileVan;

/// <summary>The task-creation form of the command line (--preview-task, --create-task).</summary>
public sealed partial class CliOptions
{
    /// <summary>What the creation form asks for: a prepare preview (--preview-task) or a task (--create-task).</summary>
    public IdeTaskCreationAction Action => PreviewTask ? IdeTaskCreationAction.Prepare : IdeTaskCreationAction.Create;

    /// <summary>The project folder (--repo).</summary>
    public string? Workspace => Repo;

    /// <summary>The profile folder that MILEVAN_HOME names (else ~/.milevan).</summary>
    public string DataDirectory => MileVanDataPaths.DefaultRoot();

    /// <summary>The conversation the task is saved under: the operation id (--operation-id), which a retry reuses.</summary>
    public Guid? ConversationId => CreationOperation;

    /// <summary>The task's title; no flag names one, so the task takes the catalog's default title.</summary>
    public string? Title { get; }

    /// <summary>The branch and commit a new worktree starts from (--from-branch with --base).</summary>
    public TaskBranch? NewBranch => StartingBranch is null || BaseCommit is null ? null : new(StartingBranch, BaseCommit);

    /// <summary>
    /// Parses --preview-task --repo &lt;absolute-folder&gt; or --create-task --repo &lt;absolute-folder&gt;
    /// [--operation-id &lt;UUID&gt;] [--from-branch &lt;refs/heads/name&gt; --base &lt;commit&gt; [--checkout &lt;path&gt;]]
    /// (a checkout is inspected on that branch and commit, not made a task).
    /// Like Parse, the first problem sets Error and returns.
    /// </summary>
    private static CliOptions ParseCreation(string[] args, CliOptions o)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            string value;
            switch (arg)
            {
                case "--preview-task": o.PreviewTask = true; break;
                case "--create-task": o.CreateTask = true; break;
                case "--repo":
                    if (!TakeValue(args, ref i, arg, o, out value)) return o;
                    o.Repo = value;
                    break;
                case "--operation-id":
                    if (!TakeValue(args, ref i, arg, o, out value)) return o;
                    if (!Guid.TryParse(value, out Guid operation))
                    {
                        o.Error = "--operation-id requires a UUID.";
                        return o;
                    }
                    o.CreationOperation = operation;
                    break;
                case "--from-branch":
                    if (!TakeValue(args, ref i, arg, o, out value)) return o;
                    if (!value.StartsWith("refs/heads/", StringComparison.Ordinal))
                    {
                        o.Error = "--from-branch requires a full branch name such as refs/heads/main.";
                        return o;
                    }
                    o.StartingBranch = value;
                    break;
                case "--base":
                    if (!TakeValue(args, ref i, arg, o, out value)) return o;
                    o.BaseCommit = value;
                    break;
                case "--checkout":
                    if (!TakeValue(args, ref i, arg, o, out value)) return o;
                    o.ExistingCheckout = value;
                    break;
                default:
                    o.Error = $"Unknown argument '{arg}'. Use --help.";
                    return o;
            }
        }

        if (o.PreviewTask == o.CreateTask)
            o.Error = "Use either --preview-task or --create-task.";
        else if (o.Repo is null || !Path.IsPathFullyQualified(o.Repo))
            o.Error = "Give the project folder as --repo <absolute-folder>.";
        else if (o.PreviewTask && (o.CreationOperation ?? (object?)o.StartingBranch ?? o.BaseCommit ?? o.ExistingCheckout) is not null)
            o.Error = "--preview-task takes only --repo <absolute-folder>.";
        else if ((o.StartingBranch is null) != (o.BaseCommit is null))
            o.Error = "Use --from-branch <refs/heads/name> and --base <commit> together.";
        else if (o.ExistingCheckout is not null && o.StartingBranch is null)
            o.Error = "Give the checkout's branch and commit with --from-branch and --base.";
        return o;
    }
}
