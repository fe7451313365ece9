/*
 * Hosts the edge device: one shared ReaderManager, the Dravito device client bound to the
 * "Dravito" configuration section with six action handlers, and TagEventService.
 */
using Dravito.Device.Sdk.Extensions;
using R700Edge.Handlers;

var builder = Host.CreateApplicationBuilder(args);

builder.Services.AddSingleton<ReaderManager>();
builder.Services.AddDravitoDeviceHostedService(options => builder.Configuration.GetSection("Dravito").Bind(options))
    .AddActionHandler<StartReadingHandler>()
    .AddActionHandler<StopReadingHandler>()
    .AddActionHandler<ReadTagMemoryHandler>()
    .AddActionHandler<WriteTagMemoryHandler>()
    .AddActionHandler<EncodeTagHandler>()
    .AddActionHandler<SetGpioHandler>();
builder.Services.AddHostedService<TagEventService>();

var host = builder.Build();
// The reader is connected once, after Build and before Run starts the hosted services.
host.Services.GetRequiredService<ReaderManager>().Connect();
host.Run();
