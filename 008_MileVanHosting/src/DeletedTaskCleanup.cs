/*
 * Runs one cleanup pass when the host starts. It asks the session catalog which deleted tasks
 * still await cleanup, then finishes each of them in turn. The task handed back to the host covers
 * the whole pass.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MileVan.Hosting;

internal sealed class DeletedTaskCleanup : IHostedService
{
    private WorkspaceSessionCatalog _catalog;

    private ILogger<DeletedTaskCleanup> _logger;

    public DeletedTaskCleanup(WorkspaceSessionCatalog catalog, ILogger<DeletedTaskCleanup> logger)
    {
        _catalog = catalog;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken ct)
    {
        return Task.Run(async delegate
        {
            try
            {
                // If the pending list cannot be read (I/O, JSON or data errors), the outer catch
                // logs one warning and ends the pass. Any other exception escapes.
                foreach (string taskId in await _catalog.PendingCleanupAsync(ct).ConfigureAwait(continueOnCapturedContext: false))
                {
                    try
                    {
                        // An I/O, access or owned-elsewhere failure leaves only that task pending
                        // and the loop moves on. Other exceptions end the pass.
                        await _catalog.FinishDeletedTaskCleanupAsync(taskId, null, ct).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException || ex is TaskOwnedElsewhereException))
                    {
                        _logger.LogWarning(ex, "Cleanup remains pending for deleted task {Task}.", taskId);
                    }
                }
            }
            catch (Exception ex) when ((ex is IOException || ex is JsonException || ex is InvalidDataException))
            {
                _logger.LogWarning(ex, "The deleted task inventory could not be read.");
            }
        }, ct);
    }

    /// <summary>
    /// There is nothing to stop. Cancelling the token given to StartAsync is the only way to cut
    /// the pass short.
    /// </summary>
    public Task StopAsync(CancellationToken ct)
    {
        return Task.CompletedTask;
    }
}
