/*
 * Runs DeviceClient against an in-process ASP.NET Core host on a free loopback port that plays the
 * platform: a register endpoint that hands out a user code, a token endpoint that answers 202 on
 * its first poll and a token on later ones, and a SignalR hub at /hubs/device that admits only the
 * good bearer token. Each hub-based test builds a fresh client with its own credential file,
 * starts RunAsync in the background and polls with TestDevice.Until for the expected state. The
 * last two tests skip the host and call DispatchActionAsync and the settings manager directly.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Dravito.Device.Sdk.Abstractions;
using Dravito.Device.Sdk.Extensions;
using Dravito.Device.Sdk.Models;
using Dravito.Device.Sdk.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using R700Edge.Handlers;

namespace R700Edge.Tests;

/// <summary>
/// Where the platform would stand: register and token endpoints and a device hub that records what it receives.
/// </summary>
public sealed class RecordingHub : Hub
{
    /// <summary>
    /// Static because SignalR creates a new hub instance per call, and all of them must append to
    /// one queue; concurrent because hub methods run on server threads while the test reads it.
    /// </summary>
    public static readonly ConcurrentQueue<string> Received = new();
    /// <summary>
    /// Id of the most recent connection, which the second test uses to call back into that client
    /// through IHubContext.
    /// </summary>
    public static string? ConnectionId;

    public override Task OnConnectedAsync()
    {
        ConnectionId = Context.ConnectionId;
        return Task.CompletedTask;
    }

    public void SetState(string state) => Received.Enqueue($"state {state}");
    public void Log(string level, string message, string? source) => Received.Enqueue($"log {level} {source}: {message}");
    public void PublishEvent(string eventName, JsonElement payload, DateTime timestamp) => Received.Enqueue($"event {eventName} {payload.GetRawText()}");
    /// <summary>
    /// The settings served to a caller of GetSettings; the second test expects groupTags true to
    /// reach client.Settings once connected.
    /// </summary>
    public JsonElement GetSettings() => JsonDocument.Parse("""{"groupTags": true}""").RootElement;
}

public class DeviceClientTests : IAsyncLifetime
{
    private const string GoodToken = "good-token";
    /// <summary>
    /// A unique file per test instance so tests never see each other's credentials; DisposeAsync
    /// deletes it.
    /// </summary>
    private readonly string _credentialPath = Path.Combine(Path.GetTempPath(), $"credentials-{Guid.NewGuid()}.json");
    private readonly CancellationTokenSource _stop = new();
    private WebApplication _platform = null!;
    /// <summary>
    /// Counts token polls so only the first gets 202; Interlocked because requests can run
    /// concurrently.
    /// </summary>
    private int _tokenPolls;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port; CreateClient reads the bound address back after
        // StartAsync.
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 0));
        builder.Services.AddSignalR();
        _platform = builder.Build();
        // Registered before MapHub, so every request under the hub path without exactly "Bearer
        // good-token", negotiation included, gets 401; this is how the stale token is refused in
        // the first test.
        _platform.Use((context, next) =>
            context.Request.Path.StartsWithSegments("/hubs/device") && context.Request.Headers.Authorization != $"Bearer {GoodToken}"
                ? Results.Unauthorized().ExecuteAsync(context)
                : next(context));
        _platform.MapPost("/api/devices/register", () => new { deviceCode = "dc", userCode = "ABCD-1234", expiresAt = DateTime.UtcNow.AddMinutes(10) });
        // The first poll gets 202 and each later one a new device id with the good token, so the
        // client must poll at least twice before it is adopted.
        _platform.MapPost("/api/devices/token", () => Interlocked.Increment(ref _tokenPolls) == 1
            ? Results.StatusCode(202)
            : Results.Ok(new { deviceId = Guid.NewGuid(), accessToken = GoodToken }));
        _platform.MapHub<RecordingHub>("/hubs/device");
        await _platform.StartAsync();
        // Cleared after start because the static queue outlives earlier tests.
        RecordingHub.Received.Clear();
    }

    public async Task DisposeAsync()
    {
        // Cancels the token given to the background RunAsync calls so clients stop before the host
        // is disposed.
        _stop.Cancel();
        await _platform.DisposeAsync();
        File.Delete(_credentialPath);
    }

    private DeviceClient CreateClient()
    {
        var url = _platform.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        services.AddSingleton<ReaderManager>();
        services.AddDravitoDevice(options =>
        {
            options.ServerUrl = url;
            options.CredentialStorePath = _credentialPath;
        }).AddActionHandler<StopReadingHandler>();
        return (DeviceClient)services.BuildServiceProvider().GetRequiredService<IDeviceClient>();
    }

    /// <summary>
    /// Seeds the credential file before the client starts, so the client begins with this token as
    /// if already adopted.
    /// </summary>
    private Task SaveCredentials(string token) =>
        new FileCredentialStore(_credentialPath).SaveAsync(new DeviceCredentials { DeviceId = Guid.NewGuid(), AccessToken = token });

    [Fact]
    public async Task Refused_credentials_are_deleted_and_the_device_registers_and_is_adopted_again()
    {
        // A token the hub middleware refuses, forcing the client back to registration.
        await SaveCredentials("stale-token");
        var statuses = new ConcurrentQueue<AdoptionStatus>();

        var client = CreateClient();
        client.AdoptionStatusChanged += (_, e) => statuses.Enqueue(e.NewStatus);
        // Not awaited, so the client loop keeps running in the background until _stop is
        // cancelled.
        _ = client.RunAsync(_stop.Token);

        // The user code only comes from the register endpoint, so seeing it shows the refused
        // credentials were dropped and registration began.
        await TestDevice.Until(() => client.GetUserCode() == "ABCD-1234");
        // Longer than the default 5000 ms because this needs the 202 poll, a successful poll and
        // then the hub connection.
        await TestDevice.Until(() => client.ConnectionState == ConnectionState.ConnectedAuthenticated, 10000);
        Assert.Equal(GoodToken, (await new FileCredentialStore(_credentialPath).LoadAsync())!.AccessToken);
        // Adopted from the stored file, Unadopted when the hub refuses it, WaitingForAdoption
        // after registering, Adopted again after the second token poll.
        Assert.Equal([AdoptionStatus.Adopted, AdoptionStatus.Unadopted, AdoptionStatus.WaitingForAdoption, AdoptionStatus.Adopted], statuses);
    }

    [Fact]
    public async Task Stored_credentials_connect_and_actions_state_logs_and_events_reach_the_platform()
    {
        await SaveCredentials(GoodToken);
        var client = CreateClient();
        _ = client.RunAsync(_stop.Token);
        await TestDevice.Until(() => client.ConnectionState == ConnectionState.ConnectedAuthenticated);
        Assert.True(client.Settings.Get<bool>("groupTags"));

        var hub = _platform.Services.GetRequiredService<IHubContext<RecordingHub>>();
        // Acts as the platform: calls InvokeAction on this client's connection with the action
        // name and null parameters and waits for the JSON result.
        var result = await hub.Clients.Client(RecordingHub.ConnectionId!).InvokeAsync<JsonElement>("InvokeAction", "StopReading", null, CancellationToken.None);
        await client.Events.PublishAsync("tagread", new { epc = "AB" });

        Assert.True(result.GetProperty("isSuccess").GetBoolean());
        // The hub records on its own threads, so wait until the state, log and event have all
        // arrived before comparing the queue.
        await TestDevice.Until(() => RecordingHub.Received.Count >= 3);
        // The handler's state change and log arrive before the event published after the action
        // returned.
        Assert.Equal(["state Idle", "log Info StopReadingHandler: Stop command received (reader was not reading)", """event tagread {"epc":"AB"}"""], RecordingHub.Received);
    }

    [Fact]
    public async Task Dispatch_fails_unknown_actions_and_handlers_that_throw()
    {
        // Here TestDevice only supplies a reader; the client has no server URL and RunAsync is
        // never called, so dispatch is tested without a connection.
        await using var device = new TestDevice();
        var services = new ServiceCollection().AddLogging();
        services.AddDravitoDevice(options => options.CredentialStorePath = _credentialPath);
        var client = services.BuildServiceProvider().GetRequiredService<DeviceClient>();
        client.RegisterActionHandler(new ReadTagMemoryHandler(
            NullLogger<ReadTagMemoryHandler>.Instance, device.Reader));
        device.Reader.Connect();

        // An action with no registered handler gives the error code UNKNOWN_ACTION rather than
        // throwing.
        var unknown = await client.DispatchActionAsync("selfdestruct", null);
        // "Flash" is not a MemoryBank name, so the handler throws ArgumentException, and dispatch
        // reports the exception type name as the error code.
        var thrown = await client.DispatchActionAsync("ReadTagMemory", JsonSerializer.SerializeToElement(new { epc = TestDevice.Epc1, memoryBank = "Flash" }));

        Assert.Equal("UNKNOWN_ACTION", unknown.ErrorCode);
        Assert.Equal(nameof(ArgumentException), thrown.ErrorCode);
    }

    [Fact]
    public async Task Pushed_settings_reach_ReaderSettings_with_their_changed_keys()
    {
        var services = new ServiceCollection().AddLogging();
        services.AddDravitoDevice(options => options.CredentialStorePath = _credentialPath);
        var client = services.BuildServiceProvider().GetRequiredService<DeviceClient>();
        // The real client is registered as IDeviceClient in the device's container, so the reader
        // services follow its SettingsManager instead of the recording client.
        await using var device = new TestDevice(client: client);
        device.Reader.Connect();
        var changes = new List<IReadOnlyList<string>>();
        client.Settings.SettingsChanged += (_, e) => changes.Add(e.ChangedKeys);
        // Cast to reach Apply, which takes a settings document as a push would.
        var settings = (SettingsManager)client.Settings;

        settings.Apply(JsonDocument.Parse("""{"groupTags": true, "reportInterval": 250, "antennas": [1]}""").RootElement);
        // Second push: groupTags is unchanged, antennas changes and reportInterval is gone, so the
        // changed keys are antennas and reportInterval.
        settings.Apply(JsonDocument.Parse("""{"groupTags": true, "antennas": [1, 2]}""").RootElement);
        // Identical to the previous push, so no SettingsChanged event is raised and changes keeps
        // two entries.
        var response = settings.Apply(JsonDocument.Parse("""{"groupTags": true, "antennas": [1, 2]}""").RootElement);

        Assert.True(response.Success);
        Assert.Equal(2, changes.Count);
        // Sorted because only the set of keys is checked; a removed key counts as changed.
        Assert.Equal(["antennas", "reportInterval"], changes[1].Order());
        // The last applied values reach ReaderManager's current settings.
        Assert.True(device.Reader.CurrentSettings.GroupTags);
        Assert.Equal([1, 2], device.Reader.CurrentSettings.Antennas);
    }
}
