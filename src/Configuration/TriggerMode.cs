/*
 * Two trigger modes to choose between: Immediate and Debounce.
 */
namespace Gardetra.WebhookService.Configuration;

public enum TriggerMode
{
    Immediate,
    Debounce
}
