/*
 * Holds the loaded settings as lookup tables. A configuration maps tenant names to tenants, and
 * each tenant maps event names to events, both through ordinal dictionaries, so TryGetTenant and
 * TryGetEvent are case-sensitive. Both constructors use ToDictionary, which throws on a repeated
 * name.
 */
namespace Gardetra.WebhookService.Configuration;

/// <summary>
/// DebounceSeconds and MaxWaitSeconds are null unless the loader reads them for Debounce mode.
/// </summary>
public sealed record EventDefinition(
    string Name,
    string TriggerDirectory,
    TriggerMode TriggerMode,
    int? DebounceSeconds,
    int? MaxWaitSeconds,
    string TriggerFileExtension = "trigger",
    string TriggerFileNameTemplate = "{event}_{yyyyMMdd_HHmmss}_{guid}");

public sealed class TenantDefinition
{
    private readonly Dictionary<string, EventDefinition> _events;

    public TenantDefinition(
        string name,
        string apiKey,
        IEnumerable<EventDefinition> events)
    {
        Name = name;
        ApiKey = apiKey;
        _events = events.ToDictionary(e => e.Name, StringComparer.Ordinal);
    }

    public string Name { get; }

    public string ApiKey { get; }

    /// <summary>
    /// Exposes the dictionary's live value collection; its enumeration order is not defined by
    /// Dictionary.
    /// </summary>
    public IReadOnlyCollection<EventDefinition> Events => _events.Values;

    /// <summary>
    /// On a miss, eventDefinition is null despite its non-nullable type, so callers must check the
    /// return value.
    /// </summary>
    public bool TryGetEvent(
        string eventName,
        out EventDefinition eventDefinition)
        => _events.TryGetValue(eventName, out eventDefinition!);
}

public sealed class WebhookServiceConfiguration
{
    private readonly Dictionary<string, TenantDefinition> _tenants;

    public WebhookServiceConfiguration(int port, IEnumerable<TenantDefinition> tenants)
    {
        Port = port;
        _tenants = tenants.ToDictionary(t => t.Name, StringComparer.Ordinal);
    }

    public int Port { get; }

    public IReadOnlyCollection<TenantDefinition> Tenants => _tenants.Values;

    /// <summary>
    /// On a miss, tenant is null despite its non-nullable type; check the return value first.
    /// </summary>
    public bool TryGetTenant(string tenantName, out TenantDefinition tenant) =>
        _tenants.TryGetValue(tenantName, out tenant!);
}

/// <summary>
/// The loader raises this for unreadable or invalid configuration.
/// </summary>
public sealed class WebhookConfigurationException : Exception
{
    public WebhookConfigurationException(string message)
        : base(message)
    {
    }

    public WebhookConfigurationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
