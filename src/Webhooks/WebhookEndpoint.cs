using System.Text.Json;
using Gardetra.WebhookService.Authentication;
using Gardetra.WebhookService.Configuration;
using Gardetra.WebhookService.Debounce;
using Gardetra.WebhookService.Triggers;
using Gardetra.WebhookService.Validation;

namespace Gardetra.WebhookService.Webhooks;

/// <summary>
/// Joins tenant lookup, authentication, payload validation and the event's trigger mode for one call.
/// </summary>
public static class WebhookEndpoint
{
    public static void MapWebhookEndpoint(this IEndpointRouteBuilder endpoints) =>
        endpoints.MapPost("/webhooks/{tenant}/{event}", HandleAsync);

    private static async Task<IResult> HandleAsync(
        string tenant,
        string @event,
        HttpContext context,
        WebhookServiceConfiguration configuration,
        IAuthenticator authenticator,
        IPayloadSecurityValidator validator,
        ITriggerFileWriter triggerFileWriter,
        IDebounceTriggerDispatcher dispatcher,
        ILoggerFactory loggerFactory)
    {
        var logger = loggerFactory.CreateLogger(typeof(WebhookEndpoint));
        var cancellationToken = context.RequestAborted;

        // An unknown tenant stays unresolved, so the authenticator refuses it.
        if (configuration.TryGetTenant(tenant, out var tenantDefinition))
        {
            context.Items[ApiKeyAuthenticator.TenantContextItemKey] = tenantDefinition;
        }

        var auth = await authenticator.AuthenticateAsync(context);
        if (!auth.Succeeded)
        {
            logger.LogWarning(
                "Webhook authentication failed. Tenant={Tenant} Event={Event} Reason={Reason}",
                tenant,
                @event,
                auth.FailureReason);
            return Results.Unauthorized();
        }

        if (!tenantDefinition.TryGetEvent(@event, out var eventDefinition))
        {
            return Results.NotFound();
        }

        using var reader = new StreamReader(context.Request.Body);
        var body = await reader.ReadToEndAsync(cancellationToken);
        JsonElement? payload;
        try
        {
            payload = string.IsNullOrWhiteSpace(body) ? null : JsonSerializer.Deserialize<JsonElement>(body);
        }
        catch (JsonException)
        {
            return Results.BadRequest(new { error = "Body is not valid JSON." });
        }

        var validation = validator.Validate(payload);
        if (!validation.IsValid)
        {
            return Results.BadRequest(new { error = validation.FailureReason });
        }

        var receivedAt = DateTimeOffset.UtcNow;
        if (eventDefinition.TriggerMode == TriggerMode.Debounce)
        {
            var pending = await dispatcher.EnqueueAsync(tenant, @event, receivedAt, cancellationToken);
            return Results.Accepted(value: new { eventCount = pending.EventCount });
        }

        var result = await triggerFileWriter.WriteImmediateAsync(
            eventDefinition,
            new ImmediateTriggerRequest(tenant, @event, receivedAt),
            cancellationToken);

        logger.LogInformation(
            "Immediate trigger file generated. Tenant={Tenant} Event={Event} TriggerMode={TriggerMode} EventCount={EventCount} Result={Result} TriggerFileName={TriggerFileName}",
            tenant,
            @event,
            eventDefinition.TriggerMode,
            1,
            "Accepted",
            result.FileName);

        return Results.Ok(new { triggerFileName = result.FileName });
    }
}
