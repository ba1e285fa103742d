/*
 * Contract for checking an optional JSON payload, which may be null, and returning a
 * PayloadValidationResult.
 */
using System.Text.Json;

namespace Gardetra.WebhookService.Validation;

public interface IPayloadSecurityValidator
{
    PayloadValidationResult Validate(JsonElement? payload);
}
