/*
 * Turns the process argument array into one CliOptions instance whose properties are set only
 * inside Parse through private setters. Parse picks one of three routes: creation and preview
 * flags go to ParseCreation, the serve form is checked as an exact five-argument shape, and
 * everything else goes through a left-to-right loop over a switch. Bad input never throws. Error
 * is set and the partly filled object is returned at once, so callers must check Error before
 * using any other property. Options that need a value read it through TakeValue, which uses
 * IsKnownFlag to keep a following flag from being taken as that value.
 */
using MileVan.Hosting;
using SydeTor.Coding.Permissions;

namespace MileVan;

/// <summary>
/// Everything selectable from the command line. Every behavior also has an interactive
/// equivalent in the REPL (model/mode/plan/compact/undo/review/export/init); flags exist
/// for scripting, CI and for choosing the starting point only.
/// </summary>
public sealed partial class CliOptions
{
    public string? Repo { get; private set; }
    public string? Lane { get; private set; }
    public string? Prompt { get; private set; }
    public bool PromptMode { get; private set; }
    public bool Json { get; private set; }
    public bool Yes { get; private set; }
    public bool NoHandOff { get; private set; }

    /// <summary>
    /// <c>null</c> uses the saved preference; <c>true</c>/<c>false</c> override it for this
    /// process only (persisting nothing).
    /// </summary>
    public bool? ContextEngine { get; private set; }
    public bool Temporary { get; private set; }
    public bool ListLanes { get; private set; }
    public bool ListModels { get; private set; }
    public string? InstallCli { get; private set; }
    public bool ShowThinking { get; private set; }
    public bool McpServer { get; private set; }

    public string? ServeTask { get; private set; }
    public bool CreateTask { get; private set; }
    public bool PreviewTask { get; private set; }
    public Guid? CreationOperation { get; private set; }
    public string? StartingBranch { get; private set; }
    public string? BaseCommit { get; private set; }
    public string? ExistingCheckout { get; private set; }
    public string? McpHttpServer { get; private set; }
    public string? GoalMessageHook { get; private set; }

    public string? BenchOpen { get; private set; }

    public string? Profile { get; private set; }
    public bool Continue { get; private set; }
    public string? Resume { get; private set; }
    public string? PermissionMode { get; private set; }

    public string? Model { get; private set; }
    public bool Plan { get; private set; }
    public string? AppendSystemPrompt { get; private set; }

    public int MaxTurns { get; private set; }
    public bool Version { get; private set; }
    public bool Help { get; private set; }
    public string? Error { get; private set; }

    public const string HelpText = """
        Lanverel Code - terminal coding agent on the SydeTor runtime

        Usage: milevan [options]

          --repo <path>        repository to work in (default: current directory)
          --preview-task --repo <absolute-folder>
                               list checked branch and checkout choices as JSON
          --create-task --repo <absolute-folder> [--operation-id <UUID>]
                               save a local task and print its ID, binding and effective checkout
                               add --from-branch <refs/heads/name> --base <commit> for a new worktree
                               or --checkout <registered-path> for an existing checkout
                               reuse the operation ID after a lost reply; use --serve to start controls
          --serve --repo <checkout> --task <exact-id>
                               serve one saved task to authenticated local clients. Ctrl+C or
                               the host console command shutdown drains work and closes the owner.
          --lane <name>        lane to start on (default: configured default lane)
          --model <id>         exact model id for the lane (the lane's provider stays)
          -p, --prompt <text>  non-interactive: run one turn, print the final text, exit
                               (0 = accepted or explicitly unverified answer, 1 = failed/stopped)
                               reads stdin when text is omitted; blank text is rejected
                               preserves decoded text, whitespace and line endings
                               configured host checks must pass
                               automatically approves host permission prompts
                               for interactive approval, omit -p and --yes and choose
                               --permission-mode ask-risky or --permission-mode ask
          -c, --continue       continue the most recent session of this repository
          -r, --resume <id>    resume a session by id (or a unique id prefix); /sessions lists them
          --json               print every turn event as one JSON line on stdout
          --yes, -y            auto-approve host permission prompts (also enabled by -p)
          --permission-mode <m> auto (default), ask-risky (ask before commands, pushes, browser,
                               desktop and app actions) or ask (ask before every side effect)
          --plan               start in plan mode: investigate read-only and propose a plan first
          --max-turns <n>      model iterations per lane attempt (default: configured limit)
          --append-system-prompt <text>  extra instructions for the agent in this run
          --no-handoff         do not continue on another lane when a lane refuses
          --context-engine     force the shared Context Engine on for this run (overrides saved preference)
          --no-context-engine  turn the shared Context Engine off for this run (clean A/B baseline)
          --temporary          temporary session: personal memory is neither read nor written
          --show-thinking      show model reasoning (dim)
          --list-lanes         discover current lanes (bounded metadata requests), print and exit
          --list-models        probe providers, print availability and models, and exit
          --install-cli <name> install a subscription CLI (claude, codex, gemini-cli, grok-build) and exit
          --mcp-server         run the vault bridge as a stdio MCP server for a native coding agent
                               (started automatically for supported native CLI lanes)
          --mcp-http-server <name> run the host HTTP relay for an existing configured MCP server
          --bench-open <id>    diagnostics: measure opening session <id> from its files and print a
                               JSON report (--profile <guid> selects the checkpoint to restore)
          --version            print the version
          -h, --help           show this help

        Interactive commands: /help /greeting /lanes /lane <name> /install [cli] /login <cli> /model [id|auto] /mode [auto|ask-risky|ask] /models
          /sessions /resume [n|id] /new /clear /plan /approve /goal <objective|status|pause|resume|cancel>
          /compact /cost /status /agents /mcp /hooks /permissions
          /undo /review <text> /export [path] /init /keys /key <provider|brave> [value]
          /secret [--site <host>] <name> [value] /secrets /forget <name> /import-passwords <csv> /quit
        Prefix a message with @<lane> to run that one message on a specific lane; @path/to/file attaches a file.
        Environment: MILEVAN_HOME (data dir), NO_COLOR, MILEVAN_<Section>__<Key> overrides.
        """;

    /// <summary>
    /// Returns early at the first problem, so options after a bad argument are never read. For
    /// example, "--bogus --json" leaves Json false and sets Error.
    /// </summary>
    public static CliOptions Parse(string[] args)
    {
        CliOptions o = new();
        // Contains looks anywhere in the array, so "--repo x --create-task" still takes the
        // creation route. Because this test runs first, any mix of creation and serve flags also
        // goes to ParseCreation.
        if (args.Contains("--create-task") || args.Contains("--preview-task"))
        {
            return ParseCreation(args, o);
        }
        if (args.Contains("--serve") || args.Contains("--task"))
        {
            // The serve form must be exactly "--serve", "--repo" with its value and "--task" with
            // its value, each flag once, in any order. For example, "--serve --repo /r --task id"
            // has length 5. Adding "--json" makes it 6 and fails, and "--task" without "--serve"
            // fails the count.
            if (args.Length != 5 
                || args.Count(a => a == "--serve") != 1
                || args.Count(a => a == "--repo") != 1
                || args.Count(a => a == "--task") != 1)
            {
                o.Error = "Use --serve --repo <checkout> --task <exact-id>.";
                return o;
            }
            // Each flag appears once, so IndexOf finds that one and +1 points at its value slot. A
            // flag placed last gives an index equal to Length, which the next check catches.
            int repo = Array.IndexOf(args, "--repo") + 1, task = Array.IndexOf(args, "--task") + 1;
            // Rejects a missing value and a repo value that looks like a flag. It also rejects a
            // task value that fails StorageIds.IsValid or starts with "--". For example, "--serve
            // --repo --task x y" fails because the repo slot holds "--task".
            if (repo >= args.Length || task >= args.Length || args[repo].StartsWith("--") 
                || !StorageIds.IsValid(args[task]) || args[task].StartsWith("--"))
            {
                o.Error = "Provide the task's saved ID and checkout.";
                return o;
            }
            // In serve mode only Repo and ServeTask are set, and every other option keeps its
            // default.
            o.Repo = args[repo];
            o.ServeTask = args[task];
            return o;
        }

        // Value options that repeat overwrite the earlier value, so the last one wins. Repeated
        // boolean flags just set true again. Conflicts between flag pairs are checked on the spot
        // or after the loop.
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            switch (arg)
            {
                case "-h" or "-?" or "--help": o.Help = true; break;
                case "--version": o.Version = true; break;
                case "--repo":
                    if (!TakeValue(args, ref i, arg, o, out string? repo)) return o;
                    o.Repo = repo;
                    break;
                case "--lane":
                    if (!TakeValue(args, ref i, arg, o, out string? lane)) return o;
                    o.Lane = lane;
                    break;
                case "-p" or "--prompt":
                    o.PromptMode = true;
                    // The prompt text is optional. The next argument is used as the prompt unless
                    // it is a flag IsKnownFlag knows. "-p fix it" takes "fix it", "-p -" takes
                    // "-", and "-p -x" takes "-x". "-p --json" leaves Prompt null, which the help
                    // text treats as reading stdin.
                    if (i + 1 < args.Length && (!args[i + 1].StartsWith('-') || args[i + 1].Length <= 1 || !IsKnownFlag(args[i + 1])))
                    {
                        o.Prompt = args[++i];
                    }
                    break;
                case "--json": o.Json = true; break;
                case "-y" or "--yes": o.Yes = true; break;
                case "--no-handoff": o.NoHandOff = true; break;
                case "--context-engine":
                    // ContextEngine stays null until one of the pair is seen. Repeating the same
                    // flag is accepted, but seeing the opposite one sets Error, whichever comes
                    // first.
                    if (o.ContextEngine is false)
                    {
                        o.Error = "Use either --context-engine or --no-context-engine, not both.";
                        return o;
                    }
                    o.ContextEngine = true;
                    break;
                case "--no-context-engine":
                    if (o.ContextEngine is true)
                    {
                        o.Error = "Use either --context-engine or --no-context-engine, not both.";
                        return o;
                    }
                    o.ContextEngine = false;
                    break;
                case "--temporary": o.Temporary = true; break;
                case "--list-lanes": o.ListLanes = true; break;
                case "--list-models": o.ListModels = true; break;
                case "--install-cli":
                    if (!TakeValue(args, ref i, arg, o, out string? installCli)) return o;
                    o.InstallCli = installCli;
                    break;
                case "--show-thinking": o.ShowThinking = true; break;
                case "--mcp-server": o.McpServer = true; break;
                case "--mcp-http-server":
                    if (!TakeValue(args, ref i, arg, o, out string? httpServer)) return o;
                    o.McpHttpServer = httpServer;
                    break;
                case "--goal-message-hook":
                    if (!TakeValue(args, ref i, arg, o, out string? goalMessageHook)) return o;
                    o.GoalMessageHook = goalMessageHook;
                    break;
                case "--bench-open":
                    if (!TakeValue(args, ref i, arg, o, out string? bench)) return o;
                    o.BenchOpen = bench;
                    break;
                case "--profile":
                    if (!TakeValue(args, ref i, arg, o, out string? profile)) return o;
                    o.Profile = profile;
                    break;
                case "-c" or "--continue": o.Continue = true; break;
                case "-r" or "--resume":
                    if (!TakeValue(args, ref i, arg, o, out string? resume)) return o;
                    o.Resume = resume;
                    break;
                case "--permission-mode":
                    if (!TakeValue(args, ref i, arg, o, out string? permissionMode)) return o;
                    // The permission mode is only checked here. The parsed result is thrown away
                    // and the raw string is stored.
                    if (!CodingPermissionPolicy.TryParse(permissionMode, out _))
                    {
                        o.Error = $"Unknown permission mode '{permissionMode}'. Use auto, ask-risky or ask.";
                        return o;
                    }
                    o.PermissionMode = permissionMode;
                    break;
                case "--model":
                    if (!TakeValue(args, ref i, arg, o, out string? model)) return o;
                    o.Model = model;
                    break;
                case "--plan": o.Plan = true; break;
                case "--append-system-prompt":
                    if (!TakeValue(args, ref i, arg, o, out string? extra)) return o;
                    o.AppendSystemPrompt = extra;
                    break;
                case "--max-turns":
                    if (!TakeValue(args, ref i, arg, o, out string? turns)) return o;
                    // int.TryParse rejects text and values that overflow int, and n <= 0 rejects
                    // zero and negatives. MaxTurns stays 0 when the flag is absent, so 0 means it
                    // was not given.
                    if (!int.TryParse(turns, out int n) || n <= 0)
                    {
                        o.Error = "--max-turns requires a positive number.";
                        return o;
                    }
                    o.MaxTurns = n;
                    break;
                // Catches positional words and flags that only the creation or serve routes know,
                // such as "--operation-id" or "--task". On this path "--task" cannot appear
                // anyway, because the serve test above would have taken it.
                default:
                    o.Error = $"Unknown argument '{arg}'. Use --help.";
                    return o;
            }
        }

        // This runs after the loop, so "--resume id -c" and "-c --resume id" both fail the same
        // way.
        if (o.Continue && o.Resume != null)
        {
            o.Error = "Use either --continue or --resume <id>, not both.";
            return o;
        }

        return o;
    }

    /// <summary>
    /// Flags whose optional value must not swallow a following flag. "-p --json" means
    /// prompt mode read from stdin, not a prompt that happens to be "--json".
    /// </summary>
    private static bool IsKnownFlag(string value)
    {
        // The list holds the same flags as the case labels in Parse's loop, and the serve and
        // creation flags are not in it. A value such as "--serve" can therefore still be taken as
        // a prompt or option value. Any flag added to the switch must also be added here, or it
        // could be swallowed as a value.
        return value is "-h" or "-?" or "-p" or "-y" or "-c" or "-r" or "--help" or "--repo" or "--lane" or "--json" or "--plan" or "--version"
            or "--prompt" or "--resume" or "--yes" or "--no-handoff" or "--list-lanes" or "--mcp-server" or "--bench-open"
            or "--context-engine" or "--no-context-engine"
            or "--goal-message-hook" or "--temporary" or "--max-turns" or "--list-models" or "--install-cli"
            or "--show-thinking" or "--mcp-http-server" or "--permission-mode" or "--profile" or "--continue"
            or "--model" or "--append-system-prompt";
    }

    /// <summary>
    /// Any next argument that is not a known flag is accepted, including an empty string or text
    /// starting with '-'. For example, "--append-system-prompt -v" takes "-v", while "--model
    /// --json" sets Error to "--model requires a value." On failure the value is "" and the caller
    /// must return at once.
    /// </summary>
    private static bool TakeValue(string[] args, ref int i, string name, CliOptions o, out string value)
    {
        if (i + 1 >= args.Length || IsKnownFlag(args[i + 1]))
        {
            o.Error = name + " requires a value.";
            value = "";
            return false;
        }

        // Moving i onto the consumed value means the loop's i++ steps past it, so the value is
        // never read as an argument.
        value = args[++i];
        return true;
    }
}
