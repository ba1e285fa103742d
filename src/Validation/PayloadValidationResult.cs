namespace Gardetra.WebhookService.Validation;

/// <summary>
/// The factories keep FailureReason null when valid and set it when invalid.
/// </summary>
public sealed record PayloadValidationResult(bool IsValid, string? FailureReason)
{
    public static PayloadValidationResult Valid() => new(true, null);

    public static PayloadValidationResult Invalid(string failureReason) => new(false, failureReason);
}
