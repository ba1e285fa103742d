/*
 * Contract for checking a request's credentials and returning an AuthResult.
 */
using Microsoft.AspNetCore.Http;

namespace Gardetra.WebhookService.Authentication;

public interface IAuthenticator
{
    Task<AuthResult> AuthenticateAsync(HttpContext context);
}
