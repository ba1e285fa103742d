using Gardetra.WebhookService.Authentication;
using Gardetra.WebhookService.Configuration;
using Gardetra.WebhookService.Debounce;
using Gardetra.WebhookService.Triggers;
using Gardetra.WebhookService.Validation;
using Gardetra.WebhookService.Webhooks;

var builder = WebApplication.CreateBuilder(args);

WebhookServiceConfiguration configuration;
try
{
    configuration = WebhookConfigurationLoader.Load(builder.Configuration["ConfigurationPath"] ?? string.Empty);
}
catch (WebhookConfigurationException exception)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}

builder.WebHost.ConfigureKestrel(options => options.ListenAnyIP(configuration.Port));

builder.Services.AddSingleton(configuration);
builder.Services.AddSingleton<IAuthenticator, ApiKeyAuthenticator>();
builder.Services.AddSingleton<ITriggerFileWriter, TriggerFileWriter>();
builder.Services.AddSingleton<IDebounceTriggerDispatcher, DebounceTriggerDispatcher>();
builder.Services.AddSingleton<IPayloadSecurityValidator, PayloadSecurityValidator>();
builder.Services.AddHostedService<DebounceFlushService>();

var app = builder.Build();
app.MapWebhookEndpoint();
app.Run();
return 0;
