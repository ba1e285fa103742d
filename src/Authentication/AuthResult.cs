/*
 * Immutable authentication outcome whose FailureReason is null on success and set on failure.
 */
namespace Gardetra.WebhookService.Authentication;

public sealed record AuthResult(bool Succeeded, string? FailureReason)
{
    public static AuthResult Success() => new(true, null);

    public static AuthResult Fail(string failureReason) => new(false, failureReason);
}
