using Gardetra.WebhookService.Configuration;

namespace Gardetra.WebhookService.Configuration;

public sealed class WebhookServiceConfiguration
{
    private readonly Dictionary<string, TenantDefinition> _tenants;

    public WebhookServiceConfiguration(int port, IEnumerable<TenantDefinition> tenants)
    {
        Port = port;
        // Duplicate tenant names make ToDictionary throw, and tenant lookups are case-sensitive.
        _tenants = tenants.ToDictionary(t => t.Name, StringComparer.Ordinal);
    }

    public int Port { get; }

    public IReadOnlyCollection<TenantDefinition> Tenants => _tenants.Values;

    public bool TryGetTenant(string tenantName, out TenantDefinition tenant) =>
        _tenants.TryGetValue(tenantName, out tenant!);
}
