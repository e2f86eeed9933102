/*
 * Checks, runs, tests, activates and rolls back saved service revisions, leaving storage to the
 * store. AddAsync validates the name and configuration before the store numbers the revision.
 * RunAsync runs any stored version, either as a cached C# script over per-call ServiceGlobals or
 * as one HTTP request filled by FillAsync. ActivateAsync accepts only a revision whose recorded
 * test passed, and RollbackAsync moves to the newest passed revision below the active one. The
 * script cache is static and shared by every instance.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SydeTor.Secrets;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services;

/// <summary>
/// The catalog over an <see cref="IServiceStore"/>. C# services run as Roslyn scripts over
/// <see cref="ServiceGlobals"/>; HTTP services send one request whose URL, headers and body fill
/// <c>{name}</c> from the input and <c>{{secret:name}}</c> from the vault.
/// </summary>
public sealed partial class ServiceCatalog(IServiceStore store, IServiceHttpClient http, IServiceFileWorkspace workspace,
    ISecretVault? vault = null) : IServiceCatalog
{
    /// <summary>
    /// Keyed by exact source text, so identical sources share one Script; entries are never
    /// removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Script<object>> Compiled = new(StringComparer.Ordinal);
    private static readonly ScriptOptions Options = ScriptOptions.Default
        .AddReferences(typeof(ServiceGlobals).Assembly, typeof(JsonElement).Assembly, typeof(Enumerable).Assembly, typeof(HttpClient).Assembly)
        .AddImports("System", "System.Linq", "System.Collections.Generic", "System.Text.Json", "System.Threading.Tasks");

    /// <inheritdoc />
    public Task InitializeAsync(CancellationToken ct = default) => store.InitializeAsync(ct);

    /// <inheritdoc />
    public async Task<IReadOnlyList<SavedService>> SearchAsync(string? query, CancellationToken ct = default)
    {
        // Splits on spaces only; a null or blank query gives no words and so matches every
        // service.
        var words = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return [.. (await store.ListAsync(ct).ConfigureAwait(false))
            .Where(s => words.Length == 0 || words.Any(w => (s.Name + " " + s.Description).Contains(w, StringComparison.OrdinalIgnoreCase)))];
    }

    /// <inheritdoc />
    public Task<SavedService?> GetAsync(string name, CancellationToken ct = default) => store.GetAsync(name, ct);

    /// <inheritdoc />
    public Task<ServiceRevision> AddAsync(string name, ServiceKind kind, string description, JsonElement config, int baselineVersion, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name) || !NamePattern().IsMatch(name))
            throw new ArgumentException("A service name is letters, digits, '_', '-' and '.'.");
        if (kind == ServiceKind.CSharp)
        {
            // Compile caches the script before its errors are checked, so rejected source also
            // enters the cache; warnings do not reject.
            var errors = Compile(Text(config, "source")).Compile().Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
            // Any other kind gets the HTTP check: a url that is not absolute still passes when it
            // holds '{', as in {base}/items, since placeholders are filled only at run time.
            if (errors.Count > 0) throw new ArgumentException("The source does not compile:\n" + string.Join("\n", errors.Take(10)));
        }
        else if (!Uri.TryCreate(Text(config, "url"), UriKind.Absolute, out _) && !Text(config, "url").Contains('{'))
            throw new ArgumentException("An HTTP service needs an absolute url.");
        // The revision is saved but not activated; a null description is stored as empty.
        return store.AddRevisionAsync(name.Trim(), kind, description ?? "", config, baselineVersion, ct);
    }

    /// <inheritdoc />
    public async Task<string> RunAsync(SavedService service, int version, JsonElement input, IProgress<string>? progress, CancellationToken ct = default)
    {
        // Any stored version runs, whether or not it is active or tested.
        var revision = service.Revisions.SingleOrDefault(r => r.Version == version)
            ?? throw new InvalidOperationException($"Service '{service.Name}' has no revision {version}.");
        if (service.Kind == ServiceKind.CSharp)
        {
            // A null progress becomes a Progress with no handler, so scripts can always report;
            // Web is bound to this call's token.
            var globals = new ServiceGlobals
            {
                Input = input, Web = new ServiceWeb(http, ct), Files = new ServiceFiles(workspace),
                Progress = progress ?? new Progress<string>(), Cancellation = ct
            };
            var state = await Compile(Text(revision.Config, "source")).RunAsync(globals, cancellationToken: ct).ConfigureAwait(false);
            // Strings return as they are, null as "null", and other values as JSON: returning 42
            // gives "42", and new[] { 1, 2 } gives "[1,2]".
            return state.ReturnValue switch { null => "null", string returned => returned, var value => JsonSerializer.Serialize(value) };
        }
        // The method defaults to GET; url placeholders are escaped, so {q} filled with "a b"
        // becomes "a%20b".
        using var request = new HttpRequestMessage(new HttpMethod(Optional(revision.Config, "method") ?? "GET"),
            await FillAsync(Text(revision.Config, "url"), input, escape: true, ct).ConfigureAwait(false));
        // Header values are filled unescaped; a header the collection refuses is dropped, since
        // the result of TryAddWithoutValidation is ignored.
        if (revision.Config.TryGetProperty("headers", out var headers) && headers.ValueKind == JsonValueKind.Object)
            foreach (var header in headers.EnumerateObject())
                request.Headers.TryAddWithoutValidation(header.Name, await FillAsync(header.Value.GetString() ?? "", input, escape: false, ct).ConfigureAwait(false));
        // The body gets no escaping or JSON quoting: with input {"who":"Ann"}, the body
        // {"name":"{who}"} becomes {"name":"Ann"}, so the template must supply the quotes.
        if (Optional(revision.Config, "body") is { } body)
            request.Content = new StringContent(await FillAsync(body, input, escape: false, ct).ConfigureAwait(false), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The body is read before the status check so that a failure throws as "HTTP 404: "
        // followed by the response text.
        return response.IsSuccessStatusCode ? text : throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {text}");
    }

    /// <inheritdoc />
    public async Task<(bool Passed, string Result)> TestAsync(string name, int version, JsonElement input, JsonElement expected, CancellationToken ct = default)
    {
        var service = await store.GetAsync(name, ct).ConfigureAwait(false) ?? throw new InvalidOperationException($"No service '{name}'.");
        // If the run throws, nothing is recorded and the exception reaches the caller.
        var result = await RunAsync(service, version, input, null, ct).ConfigureAwait(false);
        var passed = Equal(result, expected);
        // This overwrites the earlier outcome, so a later failing test takes back the revision's
        // passed mark.
        await store.RecordTestAsync(service.Name, version, passed, ct).ConfigureAwait(false);
        return (passed, result);
    }

    /// <inheritdoc />
    public async Task ActivateAsync(string name, int version, CancellationToken ct = default)
    {
        var service = await store.GetAsync(name, ct).ConfigureAwait(false) ?? throw new InvalidOperationException($"No service '{name}'.");
        // Fails both when the version does not exist and when its last recorded test did not pass.
        if (service.Revisions.SingleOrDefault(r => r.Version == version) is not { TestPassed: true })
            throw new InvalidOperationException($"Revision {version} of '{name}' has not passed a test with an expected result.");
        await store.ActivateAsync(service.Name, version, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<int> RollbackAsync(string name, CancellationToken ct = default)
    {
        var service = await store.GetAsync(name, ct).ConfigureAwait(false) ?? throw new InvalidOperationException($"No service '{name}'.");
        // With 1 passed, 2 failed, 3 passed and 3 active, this picks 1; when ActiveRevision is 0
        // and versions start at 1, nothing qualifies and it throws.
        var previous = service.Revisions.Where(r => r.TestPassed && r.Version < service.ActiveRevision).MaxBy(r => r.Version)
            ?? throw new InvalidOperationException($"'{name}' has no earlier tested revision.");
        await store.ActivateAsync(service.Name, previous.Version, ct).ConfigureAwait(false);
        return previous.Version;
    }

    private static Script<object> Compile(string source) =>
        Compiled.GetOrAdd(source, s => CSharpScript.Create<object>(s, Options, typeof(ServiceGlobals)));

    private static bool Equal(string result, JsonElement expected)
    {
        // An expected JSON string first matches trimmed text: "hello" matches " hello\n".
        if (expected.ValueKind == JsonValueKind.String && expected.GetString() is { } text && text.Trim() == result.Trim()) return true;
        try
        {
            // Otherwise the result is parsed as JSON and compared by value, so "42" matches
            // expected 42; text that is not JSON gives false.
            using var actual = JsonDocument.Parse(result);
            return JsonElement.DeepEquals(actual.RootElement, expected);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Secrets are replaced before parameters, and only parameter values are ever escaped.
    /// </summary>
    private async Task<string> FillAsync(string template, JsonElement input, bool escape, CancellationToken ct)
    {
        foreach (var secret in SecretReference.Names(template).Distinct())
        {
            // Each distinct secret is fetched once; with no vault, or no value for the secret, the
            // call throws.
            var value = vault is null ? null : await vault.GetValueAsync(secret, ct).ConfigureAwait(false);
            template = template.Replace(SecretReference.Placeholder(secret), value ?? throw new InvalidOperationException($"The credential '{secret}' is not available."));
        }
        return ParameterPattern().Replace(template, m =>
        {
            // Strings are inserted as their text and other values as raw JSON, so 5 gives 5; an
            // input that is not an object, or lacks the name, throws.
            var value = input.ValueKind == JsonValueKind.Object && input.TryGetProperty(m.Groups[1].Value, out var found)
                ? found.ValueKind == JsonValueKind.String ? found.GetString()! : found.GetRawText()
                : throw new ArgumentException($"The input has no '{m.Groups[1].Value}'.");
            return escape ? Uri.EscapeDataString(value) : value;
        });
    }

    private static string Text(JsonElement config, string name) =>
        Optional(config, name) ?? throw new ArgumentException($"The service configuration needs '{name}'.");

    /// <summary>
    /// Null for a config that is not an object, or for a property that is missing or not a string,
    /// so "method": 5 means GET.
    /// </summary>
    private static string? Optional(JsonElement config, string name) =>
        config.ValueKind == JsonValueKind.Object && config.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    [GeneratedRegex(@"^[A-Za-z0-9_.\-]{1,64}$")]
    private static partial Regex NamePattern();

    /// <summary>
    /// Matches a {name} that starts with a letter or '_' and touches no second brace: {{x}} stays
    /// literal, and in {"a":1} the brace is skipped because '"' cannot start a name.
    /// </summary>
    [GeneratedRegex(@"(?<!\{)\{([A-Za-z_][A-Za-z0-9_]*)\}(?!\})")]
    private static partial Regex ParameterPattern();
}

/// <summary>Registers the service catalog.</summary>
public static class ServicesServiceCollectionExtensions
{
    /// <summary>
    /// Adds the catalog (scoped, over the registered <see cref="IServiceStore"/>,
    /// <see cref="IServiceHttpClient"/> and <see cref="IServiceFileWorkspace"/>) and the named HTTP client.
    /// </summary>
    public static IServiceCollection AddSydeTorServices(this IServiceCollection services)
    {
        services.AddHttpClient(Http.DefaultServiceHttpClient.ClientName);
        // TryAddScoped keeps an earlier IServiceCatalog registration; the store, HTTP client and
        // workspace must be registered, while a missing vault passes null.
        services.TryAddScoped<IServiceCatalog>(sp => new ServiceCatalog(sp.GetRequiredService<IServiceStore>(),
            sp.GetRequiredService<IServiceHttpClient>(), sp.GetRequiredService<IServiceFileWorkspace>(), sp.GetService<ISecretVault>()));
        return services;
    }
}
