using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Gardetra.WebhookService.Validation;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Gardetra.WebhookService.Tests;

public sealed class WebhookEndpointTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    private readonly WebApplicationFactory<Program> _factory;

    public WebhookEndpointTests()
    {
        var path = Path.Combine(_directory, "webhooks.xml");
        File.WriteAllText(path, """
            <WebhookService>
              <Tenants>
                <Tenant Name="acme">
                  <ApiKey>secret</ApiKey>
                  <Events>
                    <Event Name="now" TriggerMode="Immediate" TriggerDirectory="now" />
                    <Event Name="later" TriggerMode="Debounce" TriggerDirectory="later" DebounceSeconds="3600" MaxWaitSeconds="3600" />
                  </Events>
                </Tenant>
              </Tenants>
            </WebhookService>
            """);
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder.UseSetting("ConfigurationPath", path));
    }

    public void Dispose()
    {
        _factory.Dispose();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task Immediate_WritesTriggerFile()
    {
        var response = await PostAsync("acme", "now", "{\"id\": 1}");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var fileName = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("triggerFileName").GetString();
        Assert.True(File.Exists(Path.Combine(_directory, "now", fileName!)));
    }

    [Fact]
    public async Task Debounce_AcceptsAndCountsEvents()
    {
        Assert.Equal(HttpStatusCode.Accepted, (await PostAsync("acme", "later", null)).StatusCode);
        var response = await PostAsync("acme", "later", "{}");

        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        Assert.Equal(2, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("eventCount").GetInt32());
    }

    [Fact]
    public async Task Debounce_WritesPendingTriggerWhenHostStops()
    {
        Assert.Equal(HttpStatusCode.Accepted, (await PostAsync("acme", "later", "{}")).StatusCode);
        Assert.False(Directory.Exists(Path.Combine(_directory, "later")));

        _factory.Dispose();

        var file = Assert.Single(Directory.GetFiles(Path.Combine(_directory, "later")));
        Assert.Equal(1, JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("EventCount").GetInt32());
    }

    [Theory]
    [InlineData("acme", "now", "", "{}", HttpStatusCode.Unauthorized)]
    [InlineData("acme", "now", "wrong", "{}", HttpStatusCode.Unauthorized)]
    [InlineData("acme", "now", "secret,secret", "{}", HttpStatusCode.Unauthorized)]
    [InlineData("other", "now", "secret", "{}", HttpStatusCode.Unauthorized)]
    [InlineData("acme", "unknown", "secret", "{}", HttpStatusCode.NotFound)]
    [InlineData("acme", "now", "secret", "{not json", HttpStatusCode.BadRequest)]
    [InlineData("acme", "now", "secret", "[1]", HttpStatusCode.BadRequest)]
    public async Task Refuses(string tenant, string eventName, string keys, string body, HttpStatusCode expected)
    {
        Assert.Equal(expected, (await PostAsync(tenant, eventName, body, keys)).StatusCode);
        Assert.False(Directory.Exists(Path.Combine(_directory, "now")));
    }

    [Fact]
    public void Validator_AcceptsAbsentBodyAndRefusesDeepNesting()
    {
        var validator = new PayloadSecurityValidator();
        JsonElement Nested(int levels) => JsonDocument.Parse("{\"a\":" + new string('[', levels - 1) + new string(']', levels - 1) + "}").RootElement;

        Assert.True(validator.Validate(null).IsValid);
        Assert.True(validator.Validate(Nested(32)).IsValid);
        Assert.False(validator.Validate(Nested(33)).IsValid);
    }

    private async Task<HttpResponseMessage> PostAsync(string tenant, string eventName, string? body, string keys = "secret")
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/webhooks/{tenant}/{eventName}");
        if (body is not null)
        {
            request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        }

        // Comma-separated keys are sent as repeated headers; an empty string sends none.
        if (keys.Length > 0)
        {
            request.Headers.TryAddWithoutValidation("X-API-Key", keys.Split(','));
        }

        return await _factory.CreateClient().SendAsync(request);
    }
}
