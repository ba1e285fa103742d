using System.Text.Json;

namespace Gardetra.WebhookService.Validation;

/// <summary>
/// Accepts an absent body or a JSON object whose nesting stays within a bound, so that no payload
/// can make later readers recurse without limit.
/// </summary>
public sealed class PayloadSecurityValidator : IPayloadSecurityValidator
{
    private const int MaxDepth = 32;

    public PayloadValidationResult Validate(JsonElement? payload)
    {
        if (payload is not { } root)
        {
            return PayloadValidationResult.Valid();
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            return PayloadValidationResult.Invalid("Payload root must be a JSON object.");
        }

        return Depth(root) > MaxDepth
            ? PayloadValidationResult.Invalid($"Payload nesting is deeper than {MaxDepth} levels.")
            : PayloadValidationResult.Valid();
    }

    /// <summary>
    /// Counts the levels of objects and arrays; a scalar adds none.
    /// </summary>
    private static int Depth(JsonElement element)
    {
        var children = element.ValueKind switch
        {
            JsonValueKind.Object => element.EnumerateObject().Select(property => property.Value),
            JsonValueKind.Array => element.EnumerateArray(),
            _ => null
        };

        return children is null ? 0 : 1 + children.Select(Depth).DefaultIfEmpty(0).Max();
    }
}
