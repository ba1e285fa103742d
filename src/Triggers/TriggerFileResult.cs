namespace Gardetra.WebhookService.Triggers;

/// <summary>
/// FileName carries no directory, so callers can report it without exposing server paths.
/// </summary>
public sealed record TriggerFileResult(string FileName);
