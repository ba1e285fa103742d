/*
 * Checks a request's X-API-Key header against the API key of a tenant that an earlier step must
 * already have stored in HttpContext.Items under TenantContextItemKey. The checks run in this
 * order: tenant present, header present and non-empty, exactly one value, then a constant-time
 * comparison. The first check that fails returns its reason.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Gardetra.WebhookService.Configuration;

namespace Gardetra.WebhookService.Authentication;

public sealed class ApiKeyAuthenticator : IAuthenticator
{
    public const string TenantContextItemKey = "GardetraWebhook.Tenant";
    public const string HeaderName = "X-API-Key";

    public Task<AuthResult> AuthenticateAsync(HttpContext context)
    {
        if (!context.Items.TryGetValue(TenantContextItemKey, out var tenantObj) ||
            tenantObj is not TenantDefinition tenant)
        {
            return Task.FromResult(AuthResult.Fail("Tenant was not resolved before authentication."));
        }

        if (!context.Request.Headers.TryGetValue(HeaderName, out var values) ||
            StringValues.IsNullOrEmpty(values))
        {
            return Task.FromResult(AuthResult.Fail("API key header is missing."));
        }

        // Two X-API-Key headers give a Count of 2 and fail here, so no value is picked from among
        // several.
        if (values.Count != 1)
        {
            return Task.FromResult(AuthResult.Fail("Exactly one API key header value is required."));
        }

        return Task.FromResult(FixedTimeEquals(values[0] ?? string.Empty, tenant.ApiKey)
            ? AuthResult.Success()
            : AuthResult.Fail("API key is invalid."));
    }

    /// <summary>
    /// Both strings are UTF-8 encoded so the comparison runs over bytes, and byte arrays of
    /// different lengths return false.
    /// </summary>
    private static bool FixedTimeEquals(string provided, string expected)
    {
        var providedBytes = Encoding.UTF8.GetBytes(provided);
        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        return CryptographicOperations.FixedTimeEquals(providedBytes, expectedBytes);
    }
}
