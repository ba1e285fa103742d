using System.Globalization;
using System.Text.Json;
using Gardetra.WebhookService.Configuration;

namespace Gardetra.WebhookService.Triggers;

/// <summary>
/// Writes the request as JSON into the event's directory, named by the event's template.
/// </summary>
public sealed class TriggerFileWriter : ITriggerFileWriter
{
    public Task<TriggerFileResult> WriteImmediateAsync(EventDefinition eventDefinition, ImmediateTriggerRequest request, CancellationToken cancellationToken) =>
        WriteAsync(eventDefinition, request.ReceivedAt, request, cancellationToken);

    public Task<TriggerFileResult> WriteDebounceAsync(EventDefinition eventDefinition, DebounceTriggerRequest request, CancellationToken cancellationToken) =>
        WriteAsync(eventDefinition, request.LastReceived, request, cancellationToken);

    private static async Task<TriggerFileResult> WriteAsync<TRequest>(
        EventDefinition eventDefinition,
        DateTimeOffset timestamp,
        TRequest request,
        CancellationToken cancellationToken)
    {
        var fileName = eventDefinition.TriggerFileNameTemplate
            .Replace("{event}", eventDefinition.Name, StringComparison.Ordinal)
            .Replace("{yyyyMMdd_HHmmss}", timestamp.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{guid}", Guid.NewGuid().ToString("N"), StringComparison.Ordinal)
            + "." + eventDefinition.TriggerFileExtension;

        Directory.CreateDirectory(eventDefinition.TriggerDirectory);
        await using var stream = File.Create(Path.Combine(eventDefinition.TriggerDirectory, fileName));
        await JsonSerializer.SerializeAsync(stream, request, cancellationToken: cancellationToken);

        return new TriggerFileResult(fileName);
    }
}
