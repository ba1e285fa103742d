using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Gardetra.WebhookService.Configuration;
using Gardetra.WebhookService.Triggers;

namespace Gardetra.WebhookService.Debounce;

/// <summary>
/// Stores tenant/event-scoped pending triggers in memory and flushes due debounce trigger files.
/// </summary>
public sealed class DebounceTriggerDispatcher : IDebounceTriggerDispatcher
{
    private readonly WebhookServiceConfiguration _configuration;
    private readonly ITriggerFileWriter _triggerFileWriter;
    private readonly ILogger<DebounceTriggerDispatcher> _logger;
    private readonly ConcurrentDictionary<string, PendingTrigger> _pendingTriggers = new(StringComparer.Ordinal);

    /// <summary>
    /// Initializes a dispatcher with trigger generation and structured logging dependencies.
    /// </summary>
    /// <param name="configuration">Loaded runtime configuration.</param>
    /// <param name="triggerFileWriter">Writer used to generate trigger files.</param>
    /// <param name="logger">Structured logger.</param>
    public DebounceTriggerDispatcher(
        WebhookServiceConfiguration configuration,
        ITriggerFileWriter triggerFileWriter,
        ILogger<DebounceTriggerDispatcher> logger)
    {
        _configuration = configuration;
        _triggerFileWriter = triggerFileWriter;
        _logger = logger;
    }

    /// <summary>
    /// Adds or refreshes a pending debounce trigger for a tenant/event pair.
    /// </summary>
    /// <param name="tenant">Accepted tenant name.</param>
    /// <param name="eventName">Accepted event name.</param>
    /// <param name="receivedAt">Accepted event receipt timestamp.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The updated pending trigger state.</returns>
    public Task<PendingTrigger> EnqueueAsync(string tenant, string eventName, DateTimeOffset receivedAt, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var key = CreateKey(tenant, eventName);

        // A new key starts at count 1 with first and last receipt equal; an update keeps
        // FirstReceived so the max-wait clock is not reset by repeated events.
        var pending = _pendingTriggers.AddOrUpdate(
            key,
            _ => new PendingTrigger(tenant, eventName, receivedAt, receivedAt, 1),
            (_, current) => current with
            {
                LastReceived = receivedAt,
                EventCount = current.EventCount + 1
            });

        return Task.FromResult(pending);
    }

    /// <summary>
    /// Writes trigger files for distinct pending events that are due for flushing.
    /// </summary>
    /// <param name="now">Current timestamp used for quiet-period and max-wait checks.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The number of trigger files generated.</returns>
    public async Task<int> FlushDueTriggersAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var flushed = 0;
        // Works on a snapshot so concurrent enqueues do not disturb iteration; entries added
        // meanwhile wait for the next flush.
        var pendingEvents = _pendingTriggers.ToArray();

        foreach (var entry in pendingEvents)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Removal happens only after the due check, and a lost race means another enqueue
            // refreshed the entry; it is skipped and re-evaluated on a later flush.
            if (!IsDue(entry.Value, now, out var eventDefinition) || !TryRemoveExact(entry.Key, entry.Value))
            {
                continue;
            }

            // An unresolvable entry is reported due so it gets removed here, but with no event
            // definition there is nothing to write; it is dropped after the warning in IsDue.
            if (eventDefinition is null)
            {
                continue;
            }

            await WriteDebouncedTriggerAsync(eventDefinition, entry.Value, cancellationToken);
            flushed++;
        }

        return flushed;
    }

    /// <summary>
    /// Writes trigger files for all remaining pending distinct events during service shutdown.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The number of trigger files generated.</returns>
    public async Task<int> FlushAllAsync(CancellationToken cancellationToken)
    {
        var flushed = 0;
        var pendingEvents = _pendingTriggers.ToArray();

        foreach (var entry in pendingEvents)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Configuration may have changed since enqueue, so entries no longer resolving to a
            // debounce event are discarded without writing a file.
            if (!ResolveEvent(entry.Value, out var eventDefinition))
            {
                // Stale configuration state should not leave an unflushable in-memory trigger at shutdown.
                TryRemoveExact(entry.Key, entry.Value);
                continue;
            }

            if (!TryRemoveExact(entry.Key, entry.Value))
            {
                continue;
            }

            await WriteDebouncedTriggerAsync(eventDefinition, entry.Value, cancellationToken);
            flushed++;
        }

        return flushed;
    }

    private async Task WriteDebouncedTriggerAsync(
        EventDefinition eventDefinition,
        PendingTrigger pending,
        CancellationToken cancellationToken)
    {
        var result = await _triggerFileWriter.WriteDebounceAsync(
            eventDefinition,
            new DebounceTriggerRequest(pending.Tenant, pending.Event, pending.EventCount, pending.FirstReceived, pending.LastReceived),
            cancellationToken);

        _logger.LogInformation(
            "Debounced trigger file generated. Tenant={Tenant} Event={Event} TriggerMode={TriggerMode} EventCount={EventCount} Result={Result} TriggerFileName={TriggerFileName}",
            pending.Tenant,
            pending.Event,
            eventDefinition.TriggerMode,
            pending.EventCount,
            "Accepted",
            result.FileName);
    }

    private bool IsDue(PendingTrigger pending, DateTimeOffset now, out EventDefinition eventDefinition)
    {
        eventDefinition = null!;

        if (!ResolveEvent(pending, out var configuredEvent))
        {
            _logger.LogWarning(
                "Pending debounce trigger could not resolve configured event. Tenant={Tenant} Event={Event}",
                pending.Tenant,
                pending.Event);

            // Returning true for an unresolvable entry lets the caller purge it rather than keep
            // it in memory forever.
            return true;
        }

        eventDefinition = configuredEvent;

        // Assumes debounce-mode events always carry both DebounceSeconds and MaxWaitSeconds; a
        // null value throws here.
        var quietPeriod = TimeSpan.FromSeconds(eventDefinition.DebounceSeconds!.Value);
        var maxWait = TimeSpan.FromSeconds(eventDefinition.MaxWaitSeconds!.Value);

        // Due when either the quiet period has passed since the last event or the max wait has
        // passed since the first. Example: debounce 30s, max wait 300s, events every 10s from
        // 12:00:00 flush at 12:05:00 by max wait.
        return now - pending.LastReceived >= quietPeriod
            || now - pending.FirstReceived >= maxWait;
    }

    private bool ResolveEvent(PendingTrigger pending, out EventDefinition eventDefinition)
    {
        eventDefinition = null!;

        // Only events configured in debounce mode resolve; an event switched to another mode
        // counts as unresolvable.
        return _configuration.TryGetTenant(pending.Tenant, out var tenant)
            && tenant.TryGetEvent(pending.Event, out eventDefinition)
            && eventDefinition.TriggerMode == TriggerMode.Debounce;
    }

    private bool TryRemoveExact(string key, PendingTrigger pending)
    {
        // Removes only if the entry still equals the snapshot value (record value equality), so an
        // event enqueued after the snapshot keeps its refreshed entry pending instead of being
        // dropped unwritten.
        return _pendingTriggers.TryRemove(new KeyValuePair<string, PendingTrigger>(key, pending));
    }

    private static string CreateKey(string tenant, string eventName)
    {
        // The unit separator character joins the parts so distinct tenant/event pairs cannot
        // collide, as long as neither name contains that character.
        return $"{tenant}\u001F{eventName}";
    }
}
