/*
 * Queues triggers by tenant and event name, then flushes either those due at a given time or all
 * of them, returning an int.
 */
namespace Gardetra.WebhookService.Debounce;

public interface IDebounceTriggerDispatcher
{
    Task<PendingTrigger> EnqueueAsync(string tenant, string eventName, DateTimeOffset receivedAt, CancellationToken cancellationToken);

    Task<int> FlushDueTriggersAsync(DateTimeOffset now, CancellationToken cancellationToken);

    Task<int> FlushAllAsync(CancellationToken cancellationToken);
}
