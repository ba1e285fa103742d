using System.Xml.Linq;
using Gardetra.WebhookService.Configuration;

namespace Gardetra.WebhookService.Tests;

public sealed class ConfigurationTests
{
    private const string Start = "<WebhookService><Tenants><Tenant Name=\"a\"><ApiKey>k</ApiKey><Events>";
    private const string End = "</Events></Tenant></Tenants></WebhookService>";
    private const string Event = "<Event Name=\"e\" TriggerDirectory=\"t\" TriggerMode=\"Immediate\" />";
    private const string Tenant = "<Tenant Name=\"a\"><ApiKey>k</ApiKey><Events>" + Event + "</Events></Tenant>";

    [Fact]
    public void Parse_ReadsBothModesWithDefaultsAndResolvesRelativeDirectory()
    {
        var configuration = Parse("""
            <WebhookService>
              <Tenants>
                <Tenant Name="acme">
                  <ApiKey> key </ApiKey>
                  <Events>
                    <Event Name="now" TriggerMode="Immediate" TriggerDirectory="out/now" />
                    <Event Name="later" TriggerMode="debounce" TriggerDirectory="/var/later"
                           DebounceSeconds="5" MaxWaitSeconds="30" TriggerFileExtension=".JSON" />
                  </Events>
                </Tenant>
              </Tenants>
            </WebhookService>
            """);

        Assert.Equal(8080, configuration.Port);
        Assert.True(configuration.TryGetTenant("acme", out var tenant));
        Assert.Equal("key", tenant.ApiKey);
        Assert.True(tenant.TryGetEvent("now", out var immediate));
        Assert.Equal(TriggerMode.Immediate, immediate.TriggerMode);
        Assert.Equal(Path.GetFullPath("/srv/webhooks/out/now"), immediate.TriggerDirectory);
        Assert.Null(immediate.DebounceSeconds);
        Assert.Equal("trigger", immediate.TriggerFileExtension);
        Assert.Equal("{event}_{yyyyMMdd_HHmmss}_{guid}", immediate.TriggerFileNameTemplate);
        Assert.True(tenant.TryGetEvent("later", out var debounced));
        Assert.Equal(TriggerMode.Debounce, debounced.TriggerMode);
        Assert.Equal((5, 30), (debounced.DebounceSeconds, debounced.MaxWaitSeconds));
        Assert.Equal("json", debounced.TriggerFileExtension);
    }

    [Theory]
    [InlineData("<Other />")]
    [InlineData("<WebhookService><Tenants /></WebhookService>")]
    [InlineData("<WebhookService><Tenants>" + Tenant + Tenant + "</Tenants></WebhookService>")]
    [InlineData(Start + End)]
    [InlineData(Start + Event + Event + End)]
    [InlineData(Start + "<Event Name=\"e\" TriggerDirectory=\"t\" TriggerMode=\"Sometimes\" />" + End)]
    [InlineData(Start + "<Event Name=\"e\" TriggerDirectory=\"t\" TriggerMode=\"Debounce\" MaxWaitSeconds=\"30\" />" + End)]
    [InlineData("<WebhookService><Server Port=\"0\" /><Tenants>" + Tenant + "</Tenants></WebhookService>")]
    [InlineData(Start + "<Event Name=\"e\" TriggerDirectory=\"t\" TriggerMode=\"Immediate\" TriggerFileNameTemplate=\"..{guid}\" />" + End)]
    [InlineData(Start + "<Event Name=\"e\" TriggerDirectory=\"t\" TriggerMode=\"Immediate\" TriggerFileNameTemplate=\"a/{guid}\" />" + End)]
    [InlineData(Start + "<Event Name=\"e\" TriggerDirectory=\"t\" TriggerMode=\"Immediate\" TriggerFileExtension=\"tr-g\" />" + End)]
    public void Parse_RefusesInvalidDocuments(string xml)
    {
        Assert.Throws<WebhookConfigurationException>(() => Parse(xml));
    }

    private static WebhookServiceConfiguration Parse(string xml) =>
        WebhookConfigurationLoader.Parse(XDocument.Parse(xml), "/srv/webhooks");
}
