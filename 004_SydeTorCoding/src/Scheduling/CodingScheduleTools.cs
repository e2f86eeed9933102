/*
 * Exposes a CodingScheduler to the agent as five catalog tools, each a thin adapter. A tool maps
 * its input record onto a CodingScheduleEdit or an id and revision, awaits the scheduler call, and
 * returns the stored schedule flattened into a ScheduleView. Recurrence presets are parsed into a
 * ScheduleRecurrence before the scheduler is reached, so a bad preset fails as an
 * ArgumentException carrying the parser's message. A hosted service registers the tools at start,
 * and only when the host has registered a CodingScheduler.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;

namespace SydeTor.Coding.Scheduling;

/// <summary>
/// The <c>schedules.*</c> tools: list, create, update (including pause and resume), delete and run a saved
/// schedule through the host's <see cref="CodingScheduler"/>.
/// </summary>
public static class CodingScheduleTools
{
    /// <summary>
    /// Empty because listing takes no arguments, but the descriptor still needs an input type.
    /// </summary>
    public sealed record ListInput;

    /// <summary>
    /// Only the values the chosen Preset reads matter; the others keep their defaults. CreateAsync
    /// turns a null TimeZone into the local zone, and since Enabled and AllowNativeLanes are not
    /// offered, a new schedule starts enabled and without native lanes.
    /// </summary>
    public sealed record CreateInput(string Title, string Prompt, string RepositoryRoot, string Preset, string? Time = null,
        int Minute = 0, int IntervalMinutes = 60, string? Cron = null, string? TimeZone = null, string? Lane = null, string? Model = null);

    /// <summary>
    /// Null fields keep the schedule's values. While Preset is null the recurrence is not touched,
    /// and Time, Minute, IntervalMinutes and Cron are ignored. TimeZone and RepositoryRoot cannot
    /// be changed through this tool.
    /// </summary>
    public sealed record UpdateInput(string Id, long Revision, string? Title = null, string? Prompt = null, bool? Enabled = null,
        string? Preset = null, string? Time = null, int Minute = 0, int IntervalMinutes = 60, string? Cron = null, string? Lane = null, string? Model = null);

    /// <summary>
    /// Revision defaults to 0, the revision CreateAsync leaves a new schedule at; schedules.run_now
    /// ignores it.
    /// </summary>
    public sealed record IdInput(string Id, long Revision = 0);

    /// <summary>
    /// Recurrence holds the description text and LastOutcome the enum's name, so the view carries
    /// only plain values.
    /// </summary>
    public sealed record ScheduleView(string Id, long Revision, string Title, string Prompt, string RepositoryRoot, string Recurrence,
        bool Enabled, string? Lane, string? Model, DateTime? NextRunUtc, string LastOutcome, DateTime? LastRunUtc, string? LastNote);

    /// <summary>The tools over <paramref name="scheduler"/>.</summary>
    public static IReadOnlyList<ToolDescriptor> Create(CodingScheduler scheduler) =>
    [
        ToolDescriptor.Create<ListInput, IReadOnlyList<ScheduleView>>("schedules.list", "scheduling",
            "List the saved schedules: what each runs, where, when it runs next and how its last run went.",
            ToolCostClass.Free, ToolSideEffect.ReadOnly,
            async (_, ct) => (await scheduler.ListAsync(ct).ConfigureAwait(false)).Select(View).ToList()),
        ToolDescriptor.Create<CreateInput, ScheduleView>("schedules.create", "scheduling",
            "Save a schedule that sends Prompt to a new session in RepositoryRoot. Preset is daily or weekdays (Time HH:mm), hourly (Minute), every_minutes (IntervalMinutes) or cron (Cron, five fields).",
            ToolCostClass.Free, ToolSideEffect.AgentStateChange,
            async (input, ct) => View(await scheduler.CreateAsync(new CodingScheduleEdit
            {
                Title = input.Title, Prompt = input.Prompt, RepositoryRoot = input.RepositoryRoot,
                Recurrence = Recurrence(input.Preset, input.Time, input.Minute, input.IntervalMinutes, input.Cron),
                TimeZone = input.TimeZone, Lane = input.Lane, Model = input.Model,
            }, ct).ConfigureAwait(false))),
        ToolDescriptor.Create<UpdateInput, ScheduleView>("schedules.update", "scheduling",
            "Change a schedule at the Revision schedules.list showed: its title, prompt, recurrence (Preset and its values), lane or model; Enabled=false pauses it, true resumes it.",
            ToolCostClass.Free, ToolSideEffect.AgentStateChange,
            async (input, ct) => View(await scheduler.UpdateAsync(input.Id, input.Revision, new CodingScheduleEdit
            {
                Title = input.Title, Prompt = input.Prompt, Enabled = input.Enabled, Lane = input.Lane, Model = input.Model,
                Recurrence = input.Preset is null ? null : Recurrence(input.Preset, input.Time, input.Minute, input.IntervalMinutes, input.Cron),
            }, ct).ConfigureAwait(false))),
        ToolDescriptor.Create<IdInput, bool>("schedules.delete", "scheduling",
            "Delete a schedule at the Revision schedules.list showed; false when it was not there.",
            ToolCostClass.Free, ToolSideEffect.AgentStateChange,
            (input, ct) => scheduler.DeleteAsync(input.Id, input.Revision, ct)),
        ToolDescriptor.Create<IdInput, ScheduledRunStart>("schedules.run_now", "scheduling",
            "Start a run of a schedule now, unless one is already going on.",
            ToolCostClass.Free, ToolSideEffect.AgentStateChange,
            (input, ct) => scheduler.RunNowAsync(input.Id, ct)),
    ];

    /// <summary>
    /// A null time is passed on as an empty string. When Parse returns no recurrence, its problem
    /// text becomes the ArgumentException message.
    /// </summary>
    private static ScheduleRecurrence Recurrence(string preset, string? time, int minute, int interval, string? cron)
    {
        var (recurrence, problem) = ScheduleRecurrence.Parse(preset, time ?? "", minute, interval, cron);
        return recurrence ?? throw new ArgumentException(problem);
    }

    private static ScheduleView View(CodingSchedule s) => new(s.Id, s.Revision, s.Title, s.Prompt, s.RepositoryRoot,
        s.Recurrence.Describe(), s.Enabled, s.Lane, s.Model, s.Run.NextRunUtc, s.Run.LastOutcome.ToString(), s.Run.LastRunUtc, s.Run.LastNote);
}

/// <summary>Registers the <c>schedules.*</c> tools at start when the host has a <see cref="CodingScheduler"/>.</summary>
public sealed class CodingScheduleToolRegistration(ICapabilityCatalog catalog, IServiceProvider services) : IHostedService, IRuntimeCapabilityRegistration
{
    /// <summary>
    /// Resolving the scheduler when the host starts, with GetService rather than a constructor
    /// dependency, lets a host without a CodingScheduler run without the tools instead of failing.
    /// </summary>
    public Task StartAsync(CancellationToken ct)
    {
        if (services.GetService<CodingScheduler>() is { } scheduler)
            foreach (var tool in CodingScheduleTools.Create(scheduler))
                catalog.Register(tool);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is unregistered on stop, so the tools stay in the catalog.
    /// </summary>
    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}

/// <summary>Registration of the schedule tools.</summary>
public static class CodingScheduleServiceCollectionExtensions
{
    /// <summary>Adds the <c>schedules.*</c> tools, which work on the <see cref="CodingScheduler"/> the host registers.</summary>
    public static IServiceCollection AddSydeTorCodingScheduleTools(this IServiceCollection services)
    {
        // TryAddEnumerable adds this hosted service only once even if the method is called again,
        // so the tools are not registered twice.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, CodingScheduleToolRegistration>());
        return services;
    }
}
