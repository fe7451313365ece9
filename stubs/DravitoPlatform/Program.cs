// Stands in for the Dravito device platform (not available here): registration, adoption, the device hub
// at /hubs/device and the operator's endpoints. Everything is kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddSignalR();
builder.Services.AddSingleton<Platform>();
var app = builder.Build();
var platform = app.Services.GetRequiredService<Platform>();

// Only devices that know their access token may reach the hub (negotiate and connection alike).
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/hubs/device") && platform.DeviceOf(context) is null)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapPost("/api/devices/register", () =>
{
    var registration = platform.Register();
    Console.WriteLine($"[register] user code {registration.UserCode}");
    return new { registration.DeviceCode, registration.UserCode, registration.ExpiresAt };
});

app.MapPost("/api/devices/token", (TokenRequest request) =>
{
    if (!platform.Registrations.TryGetValue(request.DeviceCode ?? "", out var registration)) return Results.NotFound();
    if (registration.Device is { } device) return Results.Ok(new { DeviceId = device.Id, device.AccessToken });
    return registration.ExpiresAt < DateTime.UtcNow ? Results.NotFound() : Results.Accepted();
});

app.MapPost("/api/devices/adopt/{userCode}", (string userCode) =>
{
    if (platform.Adopt(userCode) is not { } device) return Results.NotFound();
    Console.WriteLine($"[adopt] {userCode.ToUpperInvariant()} -> device {device.Id}");
    return Results.Ok(new { DeviceId = device.Id });
});

app.MapPost("/api/devices/{deviceId:guid}/actions/{actionName}",
    async (Guid deviceId, string actionName, JsonElement? parameters, IHubContext<DeviceHub> hub) =>
{
    if (!platform.Connections.TryGetValue(deviceId, out var connectionId)) return Results.NotFound();
    if (parameters?.ValueKind == JsonValueKind.Undefined) parameters = null; // no body
    Console.WriteLine($"[action] {deviceId} {actionName} {parameters?.GetRawText() ?? "null"}");
    return await Invoke(hub, connectionId, "InvokeAction", actionName, parameters);
});

app.MapPut("/api/devices/{deviceId:guid}/settings", async (Guid deviceId, JsonElement settings, IHubContext<DeviceHub> hub) =>
{
    if (!platform.Devices.TryGetValue(deviceId, out var device)) return Results.NotFound();
    if (settings.ValueKind != JsonValueKind.Object) return Results.BadRequest("settings must be a JSON object");
    device.Settings = settings;
    Console.WriteLine($"[settings] {deviceId} {settings.GetRawText()}");
    if (!platform.Connections.TryGetValue(deviceId, out var connectionId)) return Results.Json(settings, statusCode: 202);
    return await Invoke(hub, connectionId, "SettingsUpdate", new SettingsMessage(deviceId, settings, DateTime.UtcNow));
});

app.MapHub<DeviceHub>("/hubs/device");
app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"Dravito platform stand-in listening on {string.Join(", ", app.Urls)}"));
app.Run();

// Calls the device and answers with its result (504 after 30 s, 502 when the call fails).
static async Task<IResult> Invoke(IHubContext<DeviceHub> hub, string connectionId, string method, params object?[] args)
{
    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
    try
    {
        return Results.Json(await hub.Clients.Client(connectionId).InvokeCoreAsync<JsonElement>(method, args, timeout.Token));
    }
    catch (Exception) when (timeout.IsCancellationRequested)
    {
        return Results.StatusCode(StatusCodes.Status504GatewayTimeout);
    }
    catch (Exception e)
    {
        return Results.Problem(e.Message, statusCode: StatusCodes.Status502BadGateway);
    }
}

record TokenRequest(string? DeviceCode);
record SettingsMessage(Guid DeviceId, JsonElement Settings, DateTime Timestamp);

/// <summary>
/// A registration waiting for adoption; holds the device once adopted.
/// </summary>
record Registration(string DeviceCode, string UserCode, DateTime ExpiresAt)
{
    public Device? Device { get; set; }
}

/// <summary>
/// An adopted device with its access token and stored settings.
/// </summary>
record Device(Guid Id, string AccessToken)
{
    public JsonElement Settings { get; set; } = JsonSerializer.SerializeToElement(new { });
}

/// <summary>
/// The in-memory state of the stand-in: registrations by device code, devices, and device -> connection id.
/// </summary>
class Platform
{
    private readonly Lock _lock = new();

    public ConcurrentDictionary<string, Registration> Registrations { get; } = new();
    public ConcurrentDictionary<Guid, Device> Devices { get; } = new();
    public ConcurrentDictionary<Guid, string> Connections { get; } = new();

    public Registration Register()
    {
        var userCode = $"{RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 4)}-{RandomNumberGenerator.GetString("0123456789", 4)}";
        var registration = new Registration(NewSecret(), userCode, DateTime.UtcNow.AddMinutes(10));
        Registrations[registration.DeviceCode] = registration;
        return registration;
    }

    public Device? Adopt(string userCode)
    {
        lock (_lock)
        {
            var registration = Registrations.Values.FirstOrDefault(r =>
                r.Device is null && r.ExpiresAt > DateTime.UtcNow && string.Equals(r.UserCode, userCode, StringComparison.OrdinalIgnoreCase));
            if (registration is null) return null;
            registration.Device = new Device(Guid.NewGuid(), NewSecret());
            return Devices[registration.Device.Id] = registration.Device;
        }
    }

    /// <summary>The device whose token the request carries (Authorization: Bearer, or access_token query).</summary>
    public Device? DeviceOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : context.Request.Query["access_token"].ToString();
        return token.Length == 0 ? null : Devices.Values.FirstOrDefault(d => d.AccessToken == token);
    }

    private static string NewSecret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
}

/// <summary>
/// The hub devices connect to; the connection's device is known from its access token.
/// </summary>
class DeviceHub(Platform platform) : Hub
{
    private readonly Platform _platform = platform;

    private Device Device => (Device)Context.Items["device"]!;

    public override Task OnConnectedAsync()
    {
        // The middleware let only known tokens through.
        var device = _platform.DeviceOf(Context.GetHttpContext()!)!;
        Context.Items["device"] = device;
        _platform.Connections[device.Id] = Context.ConnectionId;
        Console.WriteLine($"[connected] {device.Id} ({Context.ConnectionId})");
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        // Only clear it when no newer connection of the device took its place.
        _platform.Connections.TryRemove(new KeyValuePair<Guid, string>(Device.Id, Context.ConnectionId));
        Console.WriteLine($"[disconnected] {Device.Id} ({Context.ConnectionId}) {exception?.Message}");
        return Task.CompletedTask;
    }

    public void PublishEvent(string eventName, JsonElement payload, DateTime timestamp) =>
        Console.WriteLine($"[event] {Device.Id} {eventName} {payload.GetRawText()}");

    public void Log(string level, string message, string? source) =>
        Console.WriteLine($"[log] {Device.Id} {level} {(source is null ? "" : source + ": ")}{message}");

    public void SetState(string state) => Console.WriteLine($"[state] {Device.Id} {state}");

    public JsonElement GetSettings() => Device.Settings;
}
