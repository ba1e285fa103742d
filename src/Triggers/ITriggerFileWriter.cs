/*
 * Contract for writing a trigger file for a configured event, either immediately or debounced,
 * each returning a TriggerFileResult.
 */
using Gardetra.WebhookService.Configuration;

namespace Gardetra.WebhookService.Triggers;

public interface ITriggerFileWriter
{
    Task<TriggerFileResult> WriteImmediateAsync(EventDefinition eventDefinition, ImmediateTriggerRequest request, CancellationToken cancellationToken);

    Task<TriggerFileResult> WriteDebounceAsync(EventDefinition eventDefinition, DebounceTriggerRequest request, CancellationToken cancellationToken);
}
