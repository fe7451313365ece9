/*
 * Links the device to the platform and keeps it linked until the token passed to RunAsync is
 * cancelled. Each pass of RunAsync loads stored credentials, or adopts the device over HTTP by
 * registering and then polling for a token, and then opens a SignalR hub connection and waits
 * until it closes for good. DeviceLogger, EventPublisher and SettingsManager share the current
 * connection in _connection through SendAsync and GetSettingsAsync, which give false or null
 * instead of throwing while it is down. A 401 deletes the stored credentials so the next pass
 * adopts the device again. Any other failure waits five seconds and retries.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dravito.Device.Sdk.Abstractions;
using Dravito.Device.Sdk.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dravito.Device.Sdk.Services
{
    /// <summary>
    /// Links the device to the Dravito platform: registration and adoption over HTTP,
    /// then the device hub for actions, settings, events, logs and state
    /// </summary>
    public class DeviceClient : IDeviceClient
    {
        /// <summary>
        /// Wait between token polls while waiting for adoption; the first poll also waits this long
        /// after registering.
        /// </summary>
        private static readonly TimeSpan _pollInterval = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Pause after a failure that is neither our own cancellation nor a 401, before the next
        /// pass of RunAsync.
        /// </summary>
        private static readonly TimeSpan _retryDelay = TimeSpan.FromSeconds(5);

        private readonly DeviceOptions _options;
        private readonly ICredentialStore _credentialStore;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<DeviceClient> _logger;
        private readonly SettingsManager _settings;
        /// <summary>
        /// Case-insensitive, so a hub call for "EncodeTag" reaches the handler named "encodetag".
        /// </summary>
        private readonly Dictionary<string, IActionHandler> _actionHandlers = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replaced by ConnectAsync and nulled by CloseConnectionAsync; readers copy it to a local
        /// before use.
        /// </summary>
        private HubConnection? _connection;
        /// <summary>
        /// Both are set while a registration waits for adoption and are reset to null once the
        /// device is adopted.
        /// </summary>
        private string? _userCode;
        private DateTime? _deviceCodeExpiresAt;

        public Guid? DeviceId { get; private set; }
        public AdoptionStatus AdoptionStatus { get; private set; } = AdoptionStatus.NotRegistered;
        public ConnectionState ConnectionState { get; private set; } = ConnectionState.Disconnected;
        public IDeviceLogger Logger { get; }
        public IEventPublisher Events { get; }
        public ISettingsManager Settings => _settings;

        public event EventHandler<AdoptionStatusChangedEventArgs>? AdoptionStatusChanged;
        public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;

        public DeviceClient(
            IOptions<DeviceOptions> options,
            ICredentialStore credentialStore,
            IHttpClientFactory httpClientFactory,
            ILogger<DeviceClient> logger)
        {
            _options = options.Value;
            _credentialStore = credentialStore;
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            // The helpers get this client so they send through its current hub connection; until a
            // connection exists their sends just fall back or return false.
            Logger = new DeviceLogger(this, logger);
            Events = new EventPublisher(this, logger);
            _settings = new SettingsManager(this, logger);
        }

        private Uri ServerUri => new(_options.ServerUrl.TrimEnd('/') + "/");

        /// <summary>
        /// Registers a handler for the action it names
        /// </summary>
        public void RegisterActionHandler(IActionHandler handler)
        {
            // A later handler with the same name, in any letter case, replaces the earlier one.
            _actionHandlers[handler.ActionName] = handler;
        }

        public string? GetUserCode() => _userCode;

        public DateTime? GetDeviceCodeExpiresAt() => _deviceCodeExpiresAt;

        public async Task SetStateAsync(string state, CancellationToken cancellationToken = default)
        {
            // The state is dropped, not queued, when there is no connection or the send fails.
            if (!await SendAsync("SetState", [state], cancellationToken))
            {
                _logger.LogInformation("Device state {State} not sent: not connected to the platform", state);
            }
        }

        public async Task RunAsync(CancellationToken cancellationToken = default)
        {
            // A clean close of the hub, for example after automatic reconnect gives up, ends the
            // wait below and starts the next pass at once with the same stored credentials.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var credentials = await _credentialStore.LoadAsync(cancellationToken);
                    if (credentials == null)
                    {
                        // Blocks until an operator adopts the device; AdoptAsync has already saved
                        // the credentials when it returns.
                        credentials = await AdoptAsync(cancellationToken);
                    }
                    else
                    {
                        // No event is raised on later passes, because the status is then already
                        // Adopted.
                        SetAdoptionStatus(AdoptionStatus.Adopted, "Stored credentials");
                    }
                    DeviceId = credentials.DeviceId;

                    var closed = await ConnectAsync(credentials, cancellationToken);
                    // The closed task never sees the token; WaitAsync lets cancellation end the
                    // wait by throwing OperationCanceledException.
                    await closed.WaitAsync(cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Reached only when our own token was cancelled; a cancellation from
                    // elsewhere, such as an HTTP timeout, goes to the general branch and is
                    // retried.
                    break;
                }
                catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _logger.LogWarning("The platform refused the device credentials; registering again");
                    // With the file gone, the next pass goes straight into AdoptAsync, with no
                    // delay.
                    await _credentialStore.DeleteAsync(cancellationToken);
                    DeviceId = null;
                    // Disposes a connection that may have been half started and reports
                    // Disconnected with the refusal as the error.
                    await CloseConnectionAsync(ex);
                    SetAdoptionStatus(AdoptionStatus.Unadopted, "Credentials refused");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Cannot reach the platform at {ServerUrl} ({Error}); trying again in {Delay}", _options.ServerUrl, ex.Message, _retryDelay);
                    // The connection is closed before the delay, so senders see it as down during
                    // the wait.
                    await CloseConnectionAsync(ex);
                    try
                    {
                        // A cancellation during the delay leaves the loop and goes to the final
                        // close below.
                        await Task.Delay(_retryDelay, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
            // Reached on every exit from the loop, so the hub is disposed and the state ends as
            // Disconnected.
            await CloseConnectionAsync(null);
        }

        private async Task<DeviceCredentials> AdoptAsync(CancellationToken cancellationToken)
        {
            using var http = _httpClientFactory.CreateClient("DravitoDevice");
            http.BaseAddress = ServerUri;

            // Each outer pass makes a fresh registration with a new user code; the inner loop
            // breaks back here when the code expires.
            while (true)
            {
                var response = await http.PostAsync("api/devices/register", null, cancellationToken);
                // A failed register call throws out to RunAsync, which retries after five seconds,
                // or starts over on a 401.
                response.EnsureSuccessStatusCode();
                var registration = await response.Content.ReadFromJsonAsync<RegistrationResponse>(cancellationToken)
                    ?? throw new InvalidOperationException("Empty registration response");

                _userCode = registration.UserCode;
                _deviceCodeExpiresAt = registration.ExpiresAt;
                SetAdoptionStatus(AdoptionStatus.WaitingForAdoption, "Registered");
                SetConnectionState(ConnectionState.ConnectedUnauthenticated);
                _logger.LogInformation("Adopt this device on the platform with user code {UserCode} (expires {ExpiresAt:u})",
                    registration.UserCode, registration.ExpiresAt);

                while (true)
                {
                    await Task.Delay(_pollInterval, cancellationToken);
                    var tokenResponse = await http.PostAsJsonAsync("api/devices/token", new { deviceCode = registration.DeviceCode }, cancellationToken);
                    // 202 means the device is not adopted yet; poll again with the same device
                    // code.
                    if (tokenResponse.StatusCode == HttpStatusCode.Accepted)
                        continue;
                    // 404 means the device code is unknown or has expired; register again.
                    if (tokenResponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        _logger.LogInformation("User code {UserCode} expired; registering again", registration.UserCode);
                        break;
                    }
                    // Any other error status throws to RunAsync; nothing has been saved yet at
                    // this point.
                    tokenResponse.EnsureSuccessStatusCode();

                    var credentials = await tokenResponse.Content.ReadFromJsonAsync<DeviceCredentials>(cancellationToken)
                        ?? throw new InvalidOperationException("Empty token response");
                    // The credentials are saved before the status becomes Adopted, so a restart
                    // from here on skips adoption.
                    await _credentialStore.SaveAsync(credentials, cancellationToken);
                    _userCode = null;
                    _deviceCodeExpiresAt = null;
                    SetAdoptionStatus(AdoptionStatus.Adopted, "Adopted");
                    _logger.LogInformation("Device adopted as {DeviceId}", credentials.DeviceId);
                    return credentials;
                }
            }
        }

        /// <summary>
        /// The returned task completes when the hub closes for good, not when the connection opens;
        /// RunAsync awaits it to know when to start over.
        /// </summary>
        private async Task<Task> ConnectAsync(DeviceCredentials credentials, CancellationToken cancellationToken)
        {
            var closed = new TaskCompletionSource();
            var connection = new HubConnectionBuilder()
                .WithUrl(new Uri(ServerUri, "hubs/device"),
                    options => options.AccessTokenProvider = () => Task.FromResult<string?>(credentials.AccessToken))
                .WithAutomaticReconnect()
                .Build();

            // A client result: the platform waits for the returned ActionResult. The parameters
            // are null when the platform sends none.
            connection.On<string, JsonElement?, ActionResult>("InvokeAction",
                (actionName, parameters) => DispatchActionAsync(actionName, parameters));
            // Pushed settings are applied at once, and the success or error is returned as the
            // result of the call.
            connection.On<SettingsUpdateMessage, SettingsUpdateResponse>("SettingsUpdate",
                message => Task.FromResult(_settings.Apply(message.Settings)));
            // Only the state changes here; the closed task stays pending, so RunAsync keeps
            // waiting through the reconnect.
            connection.Reconnecting += error =>
            {
                SetConnectionState(ConnectionState.Reconnecting, error);
                return Task.CompletedTask;
            };
            connection.Reconnected += async _ =>
            {
                SetConnectionState(ConnectionState.ConnectedAuthenticated);
                // Settings pushed while the link was down never arrived, so they are fetched
                // again.
                await _settings.RefreshAsync();
            };
            connection.Closed += error =>
            {
                SetConnectionState(ConnectionState.Disconnected, error);
                // TrySetResult does not throw if the task has already completed.
                closed.TrySetResult();
                return Task.CompletedTask;
            };

            // Stored before StartAsync, so if the start fails, CloseConnectionAsync in RunAsync
            // still disposes it.
            _connection = connection;
            SetConnectionState(ConnectionState.Connecting);
            // An unreachable server or a refused token throws here and is handled by RunAsync.
            await connection.StartAsync(cancellationToken);
            SetConnectionState(ConnectionState.ConnectedAuthenticated);
            _logger.LogInformation("Connected to the platform as device {DeviceId}", credentials.DeviceId);
            // A failure of this first fetch also propagates to RunAsync, as a failed connect.
            await _settings.RefreshAsync(cancellationToken);
            return closed.Task;
        }

        /// <summary>
        /// Runs the handler of the named action
        /// </summary>
        internal async Task<ActionResult> DispatchActionAsync(string actionName, JsonElement? parameters)
        {
            if (!_actionHandlers.TryGetValue(actionName, out var handler))
            {
                _logger.LogWarning("Unknown action {ActionName}", actionName);
                // An unknown name gives a failed result with code UNKNOWN_ACTION instead of an
                // exception, so the platform's call still gets an answer.
                return ActionResult.Failure($"Unknown action: {actionName}", "UNKNOWN_ACTION");
            }

            try
            {
                return await handler.HandleAsync(new ActionContext
                {
                    DeviceId = DeviceId ?? Guid.Empty,
                    ActionName = actionName,
                    Parameters = parameters,
                    DeviceClient = this
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Action {ActionName} failed", actionName);
                // Exceptions from a handler become a failed result and are never thrown back to
                // the hub.
                return ActionResult.FromException(ex);
            }
        }

        /// <summary>
        /// Sends a message to the platform; false when the hub is down or the send fails
        /// </summary>
        internal async Task<bool> SendAsync(string method, object?[] args, CancellationToken cancellationToken = default)
        {
            var connection = _connection;
            // False also while the connection is Connecting or Reconnecting, so messages sent then
            // are dropped.
            if (connection?.State != HubConnectionState.Connected)
                return false;

            try
            {
                // The call completes once the message is sent; it does not wait for the platform
                // to handle it.
                await connection.SendCoreAsync(method, args, cancellationToken);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to send {Method} to the platform", method);
                return false;
            }
        }

        /// <summary>
        /// Asks the platform for the device settings; null when the hub is down
        /// </summary>
        internal async Task<JsonElement?> GetSettingsAsync(CancellationToken cancellationToken)
        {
            var connection = _connection;
            if (connection?.State != HubConnectionState.Connected)
                return null;
            // Unlike SendAsync, a failure of the call is not caught; it reaches the caller, such
            // as ConnectAsync or a user of Settings.RefreshAsync.
            return await connection.InvokeAsync<JsonElement>("GetSettings", cancellationToken);
        }

        private async Task CloseConnectionAsync(Exception? error)
        {
            var connection = _connection;
            // The field is cleared before disposal, so senders stop using the connection at once.
            // A second call finds null and, with the state already Disconnected, raises nothing.
            _connection = null;
            if (connection != null)
                await connection.DisposeAsync();
            SetConnectionState(ConnectionState.Disconnected, error);
        }

        private void SetAdoptionStatus(AdoptionStatus status, string reason)
        {
            var previous = AdoptionStatus;
            // An unchanged status raises no event. Handlers run on the caller's thread, so one
            // that throws throws into the caller.
            if (previous == status)
                return;
            AdoptionStatus = status;
            AdoptionStatusChanged?.Invoke(this, new AdoptionStatusChangedEventArgs
            {
                PreviousStatus = previous,
                NewStatus = status,
                Reason = reason
            });
        }

        private void SetConnectionState(ConnectionState state, Exception? error = null)
        {
            var previous = ConnectionState;
            // The error reaches the event arguments only when the state really changes.
            if (previous == state)
                return;
            ConnectionState = state;
            ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs
            {
                PreviousState = previous,
                NewState = state,
                Error = error
            });
        }

        public async ValueTask DisposeAsync()
        {
            // Closes only the current connection; RunAsync keeps running until its own token is
            // cancelled.
            await CloseConnectionAsync(null);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The JSON of the register response; ReadFromJsonAsync uses web defaults, so the camelCase
        /// names match these properties.
        /// </summary>
        private record RegistrationResponse(string DeviceCode, string UserCode, DateTime ExpiresAt);
    }
}
