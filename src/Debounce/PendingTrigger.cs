/*
 * Snapshot of a tenant event's first and last arrival and count.
 */
namespace Gardetra.WebhookService.Debounce;

public sealed record PendingTrigger(
    string Tenant,
    string Event,
    DateTimeOffset FirstReceived,
    DateTimeOffset LastReceived,
    int EventCount);
