using System.Text.Json;
using Gardetra.WebhookService.Configuration;
using Gardetra.WebhookService.Debounce;
using Gardetra.WebhookService.Triggers;
using Microsoft.Extensions.Logging.Abstractions;

namespace Gardetra.WebhookService.Tests;

public sealed class TriggerTests : IDisposable
{
    private static readonly DateTimeOffset Noon = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);
    private readonly string _directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, true);
        }
    }

    [Fact]
    public async Task WriteImmediate_CreatesDirectoryAndNamesFileByTemplate()
    {
        var eventDefinition = new EventDefinition("ping", _directory, TriggerMode.Immediate, null, null, "json", "x-{event}-{yyyyMMdd_HHmmss}-{guid}");

        var result = await new TriggerFileWriter().WriteImmediateAsync(eventDefinition, new ImmediateTriggerRequest("acme", "ping", Noon), CancellationToken.None);

        Assert.Matches("^x-ping-20261213_120000-[0-9a-f]{32}\\.json$", result.FileName);
        var json = ReadJson(Path.Combine(_directory, result.FileName));
        Assert.Equal("acme", json.GetProperty("Tenant").GetString());
        Assert.Equal("ping", json.GetProperty("Event").GetString());
    }

    [Fact]
    public async Task FlushDue_WritesOneFileAfterQuietPeriod()
    {
        var dispatcher = CreateDispatcher();
        await dispatcher.EnqueueAsync("acme", "batch", Noon, CancellationToken.None);
        await dispatcher.EnqueueAsync("acme", "batch", Noon.AddSeconds(5), CancellationToken.None);

        Assert.Equal(0, await dispatcher.FlushDueTriggersAsync(Noon.AddSeconds(14), CancellationToken.None));
        Assert.False(Directory.Exists(_directory));
        Assert.Equal(1, await dispatcher.FlushDueTriggersAsync(Noon.AddSeconds(15), CancellationToken.None));

        Assert.Equal(2, ReadJson(Assert.Single(Directory.GetFiles(_directory))).GetProperty("EventCount").GetInt32());
    }

    [Fact]
    public async Task FlushDue_WritesOnceMaxWaitHasPassedSinceFirstEvent()
    {
        var dispatcher = CreateDispatcher();
        for (var seconds = 0; seconds <= 60; seconds += 5)
        {
            await dispatcher.EnqueueAsync("acme", "batch", Noon.AddSeconds(seconds), CancellationToken.None);
        }

        Assert.Equal(0, await dispatcher.FlushDueTriggersAsync(Noon.AddSeconds(59), CancellationToken.None));
        Assert.Equal(1, await dispatcher.FlushDueTriggersAsync(Noon.AddSeconds(60), CancellationToken.None));
    }

    [Fact]
    public async Task FlushAll_WritesPendingTriggersAndDropsThoseNoLongerDebounced()
    {
        var dispatcher = CreateDispatcher();
        await dispatcher.EnqueueAsync("acme", "batch", Noon, CancellationToken.None);
        await dispatcher.EnqueueAsync("acme", "now", Noon, CancellationToken.None);

        Assert.Equal(1, await dispatcher.FlushAllAsync(CancellationToken.None));
        Assert.Equal(0, await dispatcher.FlushAllAsync(CancellationToken.None));

        Assert.Equal("batch", ReadJson(Assert.Single(Directory.GetFiles(_directory))).GetProperty("Event").GetString());
    }

    private DebounceTriggerDispatcher CreateDispatcher()
    {
        var tenant = new TenantDefinition("acme", "key",
        [
            new EventDefinition("batch", _directory, TriggerMode.Debounce, 10, 60),
            new EventDefinition("now", _directory, TriggerMode.Immediate, null, null),
        ]);

        return new DebounceTriggerDispatcher(new WebhookServiceConfiguration(8080, [tenant]), new TriggerFileWriter(), NullLogger<DebounceTriggerDispatcher>.Instance);
    }

    private static JsonElement ReadJson(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;
}
