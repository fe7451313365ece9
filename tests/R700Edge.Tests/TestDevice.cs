/*
 * Builds the reader half of the program in its own service container: configuration with the
 * reader host and mock flag, an IDeviceClient, ReaderManager and TagEventService, all singletons.
 * By default the client is a RecordingDeviceClient that queues published events and states for
 * assertions and hands pushed settings to subscribers through SettingsChanged. Tests call
 * StartAsync to push settings, connect and start tag events, InvokeAsync to run one handler built
 * from the container, and Until to poll for results that arrive later; DisposeAsync stops tag
 * events before disposing the container.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Dravito.Device.Sdk.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using R700Edge.Handlers;

namespace R700Edge.Tests;

/// <summary>
/// Stands where the platform link would: records the state and events the device sends,
/// and serves the settings a test pushes.
/// </summary>
internal sealed class RecordingDeviceClient : IDeviceClient, IDeviceLogger, IEventPublisher, ISettingsManager
{
    /// <summary>
    /// Payloads are turned into JsonElement when published so tests read them as on the wire;
    /// concurrent because publishing can happen on other threads while tests read.
    /// </summary>
    public ConcurrentQueue<(string Name, JsonElement Payload)> Published { get; } = new();
    public ConcurrentQueue<string> States { get; } = new();
    /// <summary>
    /// The last pushed document; GetAll and GetRaw read it, while Get and HasSetting ignore it.
    /// </summary>
    private JsonDocument? _settings;

    public Guid? DeviceId { get; } = Guid.NewGuid();
    public AdoptionStatus AdoptionStatus => AdoptionStatus.Adopted;
    public ConnectionState ConnectionState => ConnectionState.ConnectedAuthenticated;
    public IDeviceLogger Logger => this;
    public IEventPublisher Events => this;
    public ISettingsManager Settings => this;
    public bool IsEnabled { get; set; } = true;
    public DeviceLogLevel MinimumLevel { get; set; }
    public DateTime? LastUpdated => null;

    /// <summary>
    /// Adoption and connection never change here, so these events keep no handlers.
    /// </summary>
    public event EventHandler<AdoptionStatusChangedEventArgs>? AdoptionStatusChanged { add { } remove { } }
    public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged { add { } remove { } }
    public event EventHandler<SettingsChangedEventArgs>? SettingsChanged;

    /// <summary>
    /// Every key of the pushed object is reported as changed, with no comparison to the previous
    /// push; pushing {"enableGpioMonitoring": true} reports just that key.
    /// </summary>
    public void Push(string settingsJson)
    {
        _settings = JsonDocument.Parse(settingsJson);
        var keys = _settings.RootElement.EnumerateObject().Select(p => p.Name).ToList();
        SettingsChanged?.Invoke(this, new SettingsChangedEventArgs { NewSettings = _settings, ChangedKeys = keys });
    }

    public IEnumerable<JsonElement> EventsNamed(string name) => Published.Where(e => e.Name == name).Select(e => e.Payload);

    public Task SetStateAsync(string state, CancellationToken cancellationToken = default)
    {
        States.Enqueue(state);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Logs are dropped; only states and events are kept.
    /// </summary>
    public Task LogAsync(DeviceLogLevel level, string message, string? source = null) => Task.CompletedTask;

    public Task PublishAsync(string eventName, object payload, EventMetadata? metadata, CancellationToken cancellationToken = default)
    {
        Published.Enqueue((eventName, JsonSerializer.SerializeToElement(payload)));
        return Task.CompletedTask;
    }

    public Task PublishAsync(string eventName, object payload, CancellationToken cancellationToken = default) => PublishAsync(eventName, payload, null, cancellationToken);
    /// <summary>
    /// Each batch event goes through the single publish, landing in Published one at a time.
    /// </summary>
    public Task PublishBatchAsync(IEnumerable<DeviceEvent> events, CancellationToken cancellationToken = default) => Task.WhenAll(events.Select(e => PublishAsync(e.EventName, e.Payload)));
    public Task DebugAsync(string message, string? source = null) => LogAsync(DeviceLogLevel.Debug, message, source);
    public Task InfoAsync(string message, string? source = null) => LogAsync(DeviceLogLevel.Info, message, source);
    public Task WarningAsync(string message, string? source = null) => LogAsync(DeviceLogLevel.Warning, message, source);
    public Task ErrorAsync(string message, string? source = null) => LogAsync(DeviceLogLevel.Error, message, source);
    public Task ErrorAsync(Exception exception, string? message = null, string? source = null) => LogAsync(DeviceLogLevel.Error, message ?? exception.Message, source);
    /// <summary>
    /// Get and GetPath ignore pushed settings and always return the given default.
    /// </summary>
    public T? Get<T>(string key, T? defaultValue = default) => defaultValue;
    public T? GetPath<T>(string path, T? defaultValue = default) => defaultValue;
    /// <summary>
    /// Web defaults match names case-insensitively with camelCase, so a pushed "groupTags" fills a
    /// GroupTags property.
    /// </summary>
    public T? GetAll<T>() where T : class => _settings?.RootElement.Deserialize<T>(new JsonSerializerOptions(JsonSerializerDefaults.Web));
    public JsonDocument? GetRaw() => _settings;
    public bool HasSetting(string key) => false;
    public Task RefreshAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task RunAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public string? GetUserCode() => null;
    public DateTime? GetDeviceCodeExpiresAt() => null;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// The reader side of the program joined as Program joins it, on the Octane stand-in with a tag file.
/// </summary>
internal sealed class TestDevice : IAsyncDisposable
{
    public const string Epc1 = "E28011700000020A1B2C3D01";
    public const string Epc2 = "E28011700000020A1B2C3D02";
    public const string Tid1 = "E2801170200010A1B2C3D4E5";

    /// <summary>
    /// Runs once per process before any TestDevice exists; the file name carries the process id so
    /// separate test processes don't share it, and its path goes into OCTANE_STUB_TAGS.
    /// </summary>
    static TestDevice()
    {
        var path = Path.Combine(Path.GetTempPath(), $"octane-tags-{Environment.ProcessId}.json");
        // Epc1 has a TID and four words of user memory; Epc2 has a TID only.
        File.WriteAllText(path, $$"""
            [{"epc": "{{Epc1}}", "tid": "{{Tid1}}", "user": "0000000000000000"},
             {"epc": "{{Epc2}}", "tid": "E2801170200010A1B2C3D4E6"}]
            """);
        Environment.SetEnvironmentVariable("OCTANE_STUB_TAGS", path);
    }

    public RecordingDeviceClient Client { get; } = new();
    public ServiceProvider Services { get; }
    public ReaderManager Reader => Services.GetRequiredService<ReaderManager>();
    private readonly TagEventService _tagEvents;

    public TestDevice(string hostname = "localhost", bool mockMode = false, IDeviceClient? client = null)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Reader:Hostname"] = hostname,
            ["Reader:MockMode"] = mockMode.ToString()
        }).Build();
        // The given client, else the recording one, is registered as IDeviceClient, so
        // ReaderManager and TagEventService publish to it.
        Services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<IConfiguration>(configuration)
            .AddSingleton(client ?? Client)
            .AddSingleton<ReaderManager>()
            .AddSingleton<TagEventService>()
            .BuildServiceProvider();
        // Resolved once so StartAsync and DisposeAsync act on the container's single instance.
        _tagEvents = Services.GetRequiredService<TagEventService>();
    }

    public async Task<TestDevice> StartAsync(string? settingsJson = null)
    {
        // Settings reach subscribers through the recording client before the reader connects and
        // tag events start.
        if (settingsJson != null)
            Client.Push(settingsJson);
        Assert.True(Reader.Connect());
        await _tagEvents.StartAsync(CancellationToken.None);
        return this;
    }

    public Task<ActionResult> InvokeAsync<THandler>(object? parameters = null) where THandler : IActionHandler
    {
        // A fresh handler per call with constructor arguments from the container, so all share one
        // ReaderManager.
        var handler = ActivatorUtilities.CreateInstance<THandler>(Services);
        return handler.HandleAsync(new ActionContext
        {
            DeviceId = Client.DeviceId!.Value,
            ActionName = handler.ActionName,
            Parameters = JsonSerializer.SerializeToElement(parameters),
            DeviceClient = Client
        });
    }

    /// <summary>
    /// Polls every 50 ms and fails the test by assertion once the deadline passes; a condition
    /// already true returns at once.
    /// </summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Tag events stop first so nothing is still using the reader while the container disposes
        // it.
        await _tagEvents.StopAsync(CancellationToken.None);
        await Services.DisposeAsync();
    }
}
