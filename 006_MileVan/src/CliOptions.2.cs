/*
 * Turns the raw command-line array into a set of read-only settings in one left-to-right pass.
 * Bare switches flip booleans, options that need a value pull the next argument through TakeValue,
 * and -p may or may not take one. The first problem found stores a message in Error and returns
 * the partly filled object at once, so fields for later arguments keep their defaults. A final
 * check rejects --continue combined with --resume once every argument has been read. The help text
 * for all of these is kept as one constant beside the parser.
 */
using SydeTor.Coding.Permissions;

namespace MileVan;

    public sealed class CliOptions {
        public string? Repo { get; private set; }
        public string? Lane { get; private set; }
        public string? Prompt { get; private set; }
        public bool PromptMode { get; private set; }
        public bool Json { get; private set; }
        public bool Yes { get; private set; }
        public bool NoHandOff { get; private set; }
        public bool Temporary { get; private set; }
        public bool ListLanes { get; private set; }
        public bool ListModels { get; private set; }
        public bool ShowThinking { get; private set; }
        public bool McpServer { get; private set; }
        public string? McpHttpServer { get; private set; }
        public string? BenchOpen { get; private set; }
        public string? Profile { get; private set; }
        public bool Continue { get; private set; }
        public string? Resume { get; private set; }
        public string? PermissionMode { get; private set; }
        public string? Model { get; private set; }
        public bool Plan { get; private set; }
        public string? AppendSystemPrompt { get; private set; }
        /// <summary>
        /// Zero means the flag was not given, because Parse rejects zero and negative values for
        /// --max-turns.
        /// </summary>
        public int MaxTurns { get; private set; }
        public bool Version { get; private set; }
        public bool Help { get; private set; }
        /// <summary>
        /// Parse assigns this only on a failure, so a null value after Parse means every argument
        /// was accepted.
        /// </summary>
        public string? Error { get; private set; }

        /// <summary>
        /// Repeating a value option overwrites the earlier value, so "--lane a --lane b" leaves
        /// Lane as "b", and repeated switches are harmless. Help and Version only set flags and do
        /// not stop the loop, so an unknown argument after --help still produces an Error.
        /// </summary>
        public static CliOptions Parse(string[] args) {
            CliOptions o = new();
            for (int i = 0; i < args.Length; i++) {
                string arg = args[i];
                switch (arg) {
                    case "-h" or "--help" or "-?": o.Help = true; break;
                    case "--version": o.Version = true; break;
                    case "--repo":
                        // TakeValue moves i onto the consumed value, so the loop's own i++ then
                        // lands on the argument after it.
                        if (!TakeValue(args, ref i, arg, o, out string repo)) return o;
                        o.Repo = repo;
                        break;
                    case "--lane":
                        if (!TakeValue(args, ref i, arg, o, out string lane)) return o;
                        o.Lane = lane;
                        break;
                    case "--prompt" or "-p":
                        // PromptMode is set even when no text follows, which is the stdin case the
                        // comment below refers to.
                        o.PromptMode = true;
                        // -p is sometimes followed by its prompt; -p alone reads stdin.
                        if (i + 1 < args.Length && (!args[i + 1].StartsWith('-') || args[i + 1].Length <= 1) && !IsKnownFlag(args[i + 1])) {
                            // Example: the arguments "-p fix tests" set Prompt to "fix", and
                            // "tests" then fails as unknown. "-p --json" leaves Prompt null, and
                            // --json is parsed on the next pass. "-p -" takes the single dash as
                            // the prompt text.
                            o.Prompt = args[++i];
                        }
                        break;
                    case "--json": o.Json = true; break;
                    case "--yes" or "-y": o.Yes = true; break;
                    case "--no-handoff": o.NoHandOff = true; break;
                    case "--temporary": o.Temporary = true; break;
                    case "--list-lanes": o.ListLanes = true; break;
                    case "--list-models": o.ListModels = true; break;
                    case "--show-thinking": o.ShowThinking = true; break;
                    case "--mcp-server": o.McpServer = true; break;
                    case "--mcp-http-server":
                        if (!TakeValue(args, ref i, arg, o, out string mcpHttpServer)) return o;
                        o.McpHttpServer = mcpHttpServer;
                        break;
                    case "--bench-open":
                        if (!TakeValue(args, ref i, arg, o, out string state)) return o;
                        o.BenchOpen = state;
                        break;
                    case "--profile":
                        if (!TakeValue(args, ref i, arg, o, out string profile)) return o;
                        o.Profile = profile;
                        break;
                    case "--continue" or "-c": o.Continue = true; break;
                    case "--resume" or "-r":
                        if (!TakeValue(args, ref i, arg, o, out string session)) return o;
                        o.Resume = session;
                        break;
                    case "--permission-mode":
                        if (!TakeValue(args, ref i, arg, o, out string permissionMode)) return o;
                        // This only checks that the text is recognised. The parsed value is
                        // discarded and the string is stored as typed.
                        if (!CodingPermissionPolicy.TryParse(permissionMode, out _)) {
                            o.Error = $"Unknown permission mode '{permissionMode}'. Use auto, ask-risky or ask.";
                            return o;
                        }
                        o.PermissionMode = permissionMode;
                        break;
                    case "--model":
                        if (!TakeValue(args, ref i, arg, o, out string model)) return o;
                        o.Model = model;
                        break;
                    case "--plan": o.Plan = true; break;
                    case "--append-system-prompt":
                        if (!TakeValue(args, ref i, arg, o, out string promptText)) return o;
                        o.AppendSystemPrompt = promptText;
                        break;
                    case "--max-turns":
                        if (!TakeValue(args, ref i, arg, o, out string limit)) return o;
                        // "abc", "0" and "-3" all fail here. "-3" reaches this check because
                        // TakeValue takes the next argument whatever it looks like.
                        if (!int.TryParse(limit, out int turns) || turns <= 0) {
                            o.Error = "--max-turns requires a positive number.";
                            return o;
                        }

                        o.MaxTurns = turns;
                        break;
                    // Anything not matched ends parsing with this message, including positional
                    // text such as a bare prompt given without -p.
                    default:
                        o.Error = "Unknown argument '" + arg + "'. Use --help.";
                        return o;
                }
            }

            // This runs only when every argument parsed, so it never overwrites an earlier error,
            // and the order of the two flags on the line does not matter.
            if (o.Continue && o.Resume != null) {
                o.Error = "Use either --continue or --resume <id>, not both.";
            }
            return o;
        }

        /// <summary>
        /// These are exact, case-sensitive names that the -p branch checks, so a following option
        /// name is not swallowed as prompt text.
        /// </summary>
        private static bool IsKnownFlag(string value) =>
            value is "--help" or "-h" or "--repo" or "--lane" or "--prompt" or "-p" or "--json" or "--yes" or "-y"
                or "--no-handoff" or "--list-lanes" or "--mcp-server" or "--mcp-http-server" or "--bench-open" or "--profile"
                or "--temporary" or "--list-models" or "--show-thinking" or "--version" or "--permission-mode" or "--model"
                or "--continue" or "-c" or "--resume" or "-r" or "--plan"
                or "--max-turns" or "--append-system-prompt";

        /// <summary>
        /// Consumes args[i + 1] without checking whether it looks like an option, so "--repo
        /// --json" sets Repo to "--json". When no argument follows, it records "&lt;name&gt;
        /// requires a value." in Error, returns an empty value and false, and every caller then
        /// returns immediately.
        /// </summary>
        private static bool TakeValue(string[] args, ref int i, string name, CliOptions o, out string value) {
            if (i + 1 >= args.Length) {
                o.Error = name + " requires a value.";
                value = "";
                return false;
            }

            value = args[++i];
            return true;
        }

        /// <summary>
        /// This is a verbatim string, so the line breaks and column alignment below are printed
        /// exactly as written.
        /// </summary>
        public const string HelpText =
@"Lanverel Code - terminal coding agent on the SydeTor runtime

Usage: milevan [options]

  --repo <path>        repository to work in (default: current directory)
  --lane <name>        lane to start on (default: configured default lane)
  --model <id>         exact model id for the lane (the lane's provider stays)
  -p, --prompt <text>  non-interactive: run one turn, print the final text, exit
                       (0 = accepted or explicitly unverified answer, 1 = failed/stopped)
                       reads stdin if no text; configured host checks must pass
  -c, --continue       continue the most recent session of this repository
  -r, --resume <id>    resume a session by id (or a unique id prefix); /sessions lists them
  --json               print every turn event as one JSON line on stdout
  --yes, -y            auto-approve permission prompts
  --permission-mode <m> auto (default), ask-risky (ask before commands, pushes, browser,
                       desktop and app actions) or ask (ask before every side effect)
  --plan               start in plan mode: investigate read-only and propose a plan first
  --max-turns <n>      model iterations per lane attempt (default: configured limit)
  --append-system-prompt <text>  extra instructions for the agent in this run
  --no-handoff         do not continue on another lane when a lane refuses
  --temporary          temporary session: personal memory is neither read nor written
  --show-thinking      show model reasoning (dim)
  --list-lanes         print configured lanes and exit
  --list-models        probe providers, print availability and models, and exit
  --mcp-server         run the vault bridge as a stdio MCP server for a native coding agent
                       (started automatically for the claude and codex lanes)
  --mcp-http-server <name> run the host HTTP relay for an existing configured MCP server
  --bench-open <id>    diagnostics: measure opening session <id> from its files and print a
                       JSON report (--profile <guid> selects the checkpoint to restore)
  --version            print the version
  -h, --help           show this help

Interactive commands: /help /lanes /lane <name> /model [id|auto] /mode [auto|ask-risky|ask] /models
  /sessions /resume [n|id] /new /clear /plan /approve /compact /cost /status /agents /mcp /hooks /permissions
  /undo /review <text> /export [path] /init /keys /key <provider|brave> [value]
  /secret <name> [value] /secrets /forget <name> /import-passwords <csv> /quit
Prefix a message with @<lane> to run that one message on a specific lane; @path/to/file attaches a file.
Environment: MILEVAN_HOME (data dir), NO_COLOR, MILEVAN_<Section>__<Key> overrides.";
}
