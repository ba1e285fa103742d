namespace Gardetra.WebhookService.Triggers;

/// <summary>
/// The events folded into one debounced trigger, with the first and last arrival times.
/// </summary>
public sealed record DebounceTriggerRequest(
    string Tenant,
    string Event,
    int EventCount,
    DateTimeOffset FirstReceived,
    DateTimeOffset LastReceived);
