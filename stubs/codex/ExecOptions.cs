// Stand-in for the Codex CLI (see Program.cs): the arguments of `codex exec` that it reads, and the TOML values of
// its `-c key=value` overrides.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Codex.Stub;

/// <summary>
/// One `codex exec` command line: its flags, the `-c` overrides folded into one configuration tree (a value that is
/// not TOML is taken as a string, as Codex takes it), `resume &lt;thread&gt;` and the prompt (`-` reads stdin).
/// </summary>
public sealed class ExecOptions
{
    public const string Help = """
        Run Codex non-interactively (stand-in)

        Usage: codex exec [OPTIONS] [PROMPT]
               codex exec [OPTIONS] resume <SESSION_ID> [PROMPT]

        Arguments:
          [PROMPT]  Prompt; `-` (or none) reads it from stdin

        Options:
          -c, --config <key=value>                      Override a configuration value (TOML)
          -m, --model <MODEL>                           Model the agent should use
          -i, --image <FILE>                            Image attached to the prompt
          -s, --sandbox <SANDBOX_MODE>                  read-only | workspace-write | danger-full-access
          -C, --cd <DIR>                                Working root for the agent
              --skip-git-repo-check                     Allow running outside a git repository
              --dangerously-bypass-approvals-and-sandbox
              --ignore-user-config                      Read no user config.toml
              --ignore-rules                            Read no user rules
              --json                                    Print events to stdout as JSONL
          -h, --help                                    Print help
        """;

    public bool Json { get; private set; }
    public string? Directory { get; private set; }
    public string? Resume { get; private set; }
    public string Prompt { get; private set; } = "-";
    public JsonObject Config { get; } = [];

    /// <summary>The configured MCP servers, by name.</summary>
    public IEnumerable<(string Name, JsonObject Server)> McpServers =>
        (Config["mcp_servers"] as JsonObject ?? []).Select(p => (p.Key, p.Value as JsonObject ?? []));

    public static ExecOptions Parse(string[] args)
    {
        var options = new ExecOptions();
        var positional = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            string Value() => ++i < args.Length ? args[i] : throw new ArgumentException($"a value is required for '{args[i - 1]}'");
            switch (args[i])
            {
                case "--json": options.Json = true; break;
                // Codex refuses to run outside a git repository unless given
                // --skip-git-repo-check, but this stub accepts the flag and checks for no
                // repository either way, so leaving the flag out changes nothing here.
                case "--skip-git-repo-check" or "--dangerously-bypass-approvals-and-sandbox" or "--ignore-user-config" or "--ignore-rules": break;
                case "-C" or "--cd": options.Directory = Value(); break;
                // The model, sandbox and image flags have their value consumed and then discarded,
                // unlike Codex, which uses them to choose the model, set the sandbox mode and
                // attach images to the prompt.
                case "-m" or "--model" or "-s" or "--sandbox" or "-i" or "--image": Value(); break;
                case "-c" or "--config": options.Override(Value()); break;
                case var arg when arg.StartsWith('-') && arg != "-": throw new ArgumentException($"unexpected argument '{arg}'");
                default: positional.Add(args[i]); break;
            }
        }
        if (positional is ["resume", var thread, ..])
        {
            options.Resume = thread;
            positional.RemoveRange(0, 2);
        }
        if (positional.Count > 1)
            throw new ArgumentException($"unexpected argument '{positional[1]}'");
        options.Prompt = positional.FirstOrDefault() ?? "-";
        return options;
    }

    /// <summary>Sets one `key.path=value` override in <see cref="Config"/>.</summary>
    private void Override(string text)
    {
        string[] keys;
        var equals = text.IndexOf('=');
        try
        {
            keys = new Toml(text[..Math.Max(equals, 0)]).Keys();
        }
        catch (FormatException)
        {
            throw new ArgumentException($"invalid override '{text}': expected key=value");
        }
        JsonNode? value;
        try
        {
            var toml = new Toml(text[(equals + 1)..]);
            value = toml.Value();
            toml.End();
        }
        catch (FormatException)
        {
            value = JsonValue.Create(text[(equals + 1)..].Trim());
        }
        var table = Config;
        foreach (var key in keys[..^1])
        {
            if (table[key] is not JsonObject inner)
                table[key] = inner = [];
            table = inner;
        }
        table[keys[^1]] = value;
    }

    /// <summary>Reads TOML keys and values: strings (basic and literal), arrays, inline tables, booleans, numbers.</summary>
    private sealed class Toml(string text)
    {
        private int _at;

        public string[] Keys()
        {
            var keys = new List<string> { Key() };
            while (Skip() == '.')
            {
                _at++;
                keys.Add(Key());
            }
            End();
            return [.. keys];
        }

        public void End()
        {
            if (Skip() != '\0')
                throw new FormatException();
        }

        /// <summary>
        /// Only a subset of TOML values is read here, unlike Codex. Dates (such as
        /// 1979-05-27T07:32:00Z), multi-line strings and hex or octal integers such as 0xDEAD all
        /// raise FormatException. Override then keeps the raw text as a plain string, where Codex
        /// would parse it as the TOML value.
        /// </summary>
        public JsonNode? Value()
        {
            switch (Skip())
            {
                case '"' or '\'':
                    return JsonValue.Create(String());
                case '[':
                    _at++;
                    var array = new JsonArray();
                    while (Skip() != ']')
                    {
                        array.Add(Value());
                        if (Skip() == ',') _at++;
                        else if (Skip() != ']') throw new FormatException();
                    }
                    _at++;
                    return array;
                case '{':
                    _at++;
                    var table = new JsonObject();
                    while (Skip() != '}')
                    {
                        var key = Key();
                        if (Skip() != '=') throw new FormatException();
                        _at++;
                        table[key] = Value();
                        if (Skip() == ',') _at++;
                        else if (Skip() != '}') throw new FormatException();
                    }
                    _at++;
                    return table;
                default:
                    var start = _at;
                    while (_at < text.Length && (char.IsAsciiLetterOrDigit(text[_at]) || text[_at] is '+' or '-' or '.' or '_'))
                        _at++;
                    var word = text[start.._at];
                    if (word is "true" or "false") return JsonValue.Create(word == "true");
                    if (long.TryParse(word.Replace("_", ""), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole)) return JsonValue.Create(whole);
                    if (double.TryParse(word.Replace("_", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return JsonValue.Create(number);
                    throw new FormatException();
            }
        }

        private string Key()
        {
            if (Skip() is '"' or '\'')
                return String();
            var start = _at;
            while (_at < text.Length && (char.IsAsciiLetterOrDigit(text[_at]) || text[_at] is '_' or '-'))
                _at++;
            return _at > start ? text[start.._at] : throw new FormatException();
        }

        private string String()
        {
            var quote = text[_at++];
            var value = new StringBuilder();
            while (_at < text.Length && text[_at] != quote)
            {
                var c = text[_at++];
                if (quote == '"' && c == '\\' && _at < text.Length)
                {
                    c = text[_at++];
                    value.Append(c switch
                    {
                        'n' => "\n",
                        'r' => "\r",
                        't' => "\t",
                        'b' => "\b",
                        'f' => "\f",
                        'u' when _at + 4 <= text.Length => ((char)Convert.ToInt32(text.Substring((_at += 4) - 4, 4), 16)).ToString(),
                        '"' or '\\' => c.ToString(),
                        _ => throw new FormatException(),
                    });
                }
                else
                {
                    value.Append(c);
                }
            }
            if (_at++ >= text.Length)
                throw new FormatException();
            return value.ToString();
        }

        private char Skip()
        {
            while (_at < text.Length && char.IsWhiteSpace(text[_at]))
                _at++;
            return _at < text.Length ? text[_at] : '\0';
        }
    }
}
