namespace Gardetra.WebhookService.Triggers;

/// <summary>
/// One accepted event, written as a trigger file at once.
/// </summary>
public sealed record ImmediateTriggerRequest(string Tenant, string Event, DateTimeOffset ReceivedAt);
