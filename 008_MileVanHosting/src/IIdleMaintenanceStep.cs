/*
 * Named step: IsDue tests a supplied time; RunAsync does the work.
 */
using System.Threading;

namespace MileVan.Hosting;

public interface IIdleMaintenanceStep
{
    string Name { get; }

    bool IsDue(DateTimeOffset now);

    Task RunAsync(CancellationToken ct);
}
