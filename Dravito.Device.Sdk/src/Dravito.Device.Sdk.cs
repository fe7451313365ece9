using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Dravito.Device.Sdk.Abstractions;
using Dravito.Device.Sdk.Models;
using Dravito.Device.Sdk.Services;

namespace Dravito.Device.Sdk.Abstractions
{
    /// <summary>
    /// Represents the current state of device adoption
    /// </summary>
    public enum AdoptionStatus
    {
        /// <summary>
        /// Device has not been registered with the platform
        /// </summary>
        NotRegistered,

        /// <summary>
        /// Device is registered but waiting to be adopted by a user
        /// </summary>
        WaitingForAdoption,

        /// <summary>
        /// Device has been adopted and is fully operational
        /// </summary>
        Adopted,

        /// <summary>
        /// Device was previously adopted but has been unadopted
        /// </summary>
        Unadopted
    }
    /// <summary>
    /// Represents the context for an action invocation
    /// </summary>
    public class ActionContext
    {
        /// <summary>
        /// The unique identifier of the device
        /// </summary>
        public required Guid DeviceId { get; init; }
        /// <summary>
        /// The name of the action being invoked
        /// </summary>
        public required string ActionName { get; init; }
        /// <summary>
        /// The parameters passed to the action (as JSON)
        /// </summary>
        public JsonElement? Parameters { get; init; }
        /// <summary>
        /// When the action was received
        /// </summary>
        public DateTime ReceivedAt { get; init; } = DateTime.UtcNow;
        /// <summary>
        /// Reference to the device client for performing operations
        /// </summary>
        public required IDeviceClient DeviceClient { get; init; }
        /// <summary>
        /// Helper method to safely get a parameter value
        /// </summary>
        public T? GetParameter<T>(string name, T? defaultValue = default)
        {
            // A missing value, or parameters that are not a JSON object (an array, a string, a
            // JSON null), all give defaultValue rather than an exception.
            if (Parameters == null || Parameters.Value.ValueKind != JsonValueKind.Object)
                return defaultValue;
            // The lookup is ordinal and case-sensitive, so a payload of {"Speed": 5} does not
            // match GetParameter<int>("speed").
            if (!Parameters.Value.TryGetProperty(name, out var element))
                return defaultValue;
            try
            {
                // An explicit JSON null becomes whatever the serializer makes of null, not
                // defaultValue. For example, {"speed": null} read as int? gives null even when
                // defaultValue is 5. Read as int, the conversion throws and defaultValue is
                // returned.
                return JsonSerializer.Deserialize<T>(element);
            }
            catch
            {
                // Any conversion failure, such as "fast" read as int, is swallowed, so callers
                // cannot tell a malformed value from a missing one.
                return defaultValue;
            }
        }
        /// <summary>
        /// Helper method to get all parameters as a strongly-typed object
        /// </summary>
        public T? GetParameters<T>() where T : class
        {
            // Unlike GetParameter, this does not check the value kind, so an array or a scalar
            // makes the deserializer throw and ends in null below. Default serializer options bind
            // property names case-sensitively, so {"speed": 5} leaves a Speed property at its
            // default.
            if (Parameters == null)
                return null;
            try
            {
                return JsonSerializer.Deserialize<T>(Parameters.Value);
            }
            catch
            {
                return null;
            }
        }
    }
    /// <summary>
    /// Represents the result of an action execution
    /// </summary>
    public class ActionResult
    {
        /// <summary>
        /// Whether the action completed successfully
        /// </summary>
        public bool IsSuccess { get; init; }
        /// <summary>
        /// Optional data to return with the response
        /// </summary>
        public object? Data { get; init; }
        /// <summary>
        /// Optional error message if the action failed
        /// </summary>
        public string? ErrorMessage { get; init; }
        /// <summary>
        /// Optional error code for categorization
        /// </summary>
        public string? ErrorCode { get; init; }
        /// <summary>
        /// Creates a successful result
        /// </summary>
        public static ActionResult Success(object? data = null)
        {
            return new ActionResult
            {
                IsSuccess = true,
                Data = data
            };
        }
        /// <summary>
        /// Creates a failed result
        /// </summary>
        public static ActionResult Failure(string message, string? code = null)
        {
            return new ActionResult
            {
                IsSuccess = false,
                ErrorMessage = message,
                ErrorCode = code
            };
        }
        /// <summary>
        /// Creates a failed result from an exception
        /// </summary>
        public static ActionResult FromException(Exception exception)
        {
            // The short type name becomes the code, e.g. "TimeoutException", so a handler
            // exception is categorized without a code of its own.
            return new ActionResult
            {
                IsSuccess = false,
                ErrorMessage = exception.Message,
                ErrorCode = exception.GetType().Name
            };
        }
    }
    /// <summary>
    /// Event arguments for adoption status changes
    /// </summary>
    public class AdoptionStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Previous adoption status
        /// </summary>
        public AdoptionStatus PreviousStatus { get; init; }
        /// <summary>
        /// New adoption status
        /// </summary>
        public AdoptionStatus NewStatus { get; init; }
        /// <summary>
        /// Optional reason for the change
        /// </summary>
        public string? Reason { get; init; }
    }
    /// <summary>
    /// Event arguments for connection state changes
    /// </summary>
    public class ConnectionStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Previous connection state
        /// </summary>
        public ConnectionState PreviousState { get; init; }
        /// <summary>
        /// New connection state
        /// </summary>
        public ConnectionState NewState { get; init; }
        /// <summary>
        /// Optional error information if connection failed
        /// </summary>
        public Exception? Error { get; init; }
    }
    /// <summary>
    /// Represents a device event to be published
    /// </summary>
    public class DeviceEvent
    {
        /// <summary>
        /// The name of the event
        /// </summary>
        public required string EventName { get; set; }
        /// <summary>
        /// The payload of the event (will be serialized to JSON)
        /// </summary>
        public required object Payload { get; set; }
        /// <summary>
        /// Optional metadata for the event
        /// </summary>
        public EventMetadata? Metadata { get; set; }
    }
    /// <summary>
    /// Metadata for device events
    /// </summary>
    public class EventMetadata
    {
        /// <summary>
        /// Custom timestamp for the event (defaults to UTC now)
        /// </summary>
        public DateTime? Timestamp { get; set; }
        /// <summary>
        /// Optional headers for the event
        /// </summary>
        public Dictionary<string, string>? Headers { get; set; }
    }
    /// <summary>
    /// Contains information about a settings change
    /// </summary>
    public class SettingsChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The new settings
        /// </summary>
        public required JsonDocument NewSettings { get; init; }
        /// <summary>
        /// The previous settings (may be null if this was the first time receiving settings)
        /// </summary>
        public JsonDocument? PreviousSettings { get; init; }
        /// <summary>
        /// Time when the settings changed
        /// </summary>
        public DateTime Timestamp { get; init; } = DateTime.UtcNow;
        /// <summary>
        /// List of top-level property names that changed
        /// </summary>
        public required IReadOnlyList<string> ChangedKeys { get; init; }
        /// <summary>
        /// Get a strongly-typed value from the new settings
        /// </summary>
        public T? GetNewValue<T>(string key)
        {
            // NewSettings must have an object root, because TryGetProperty throws on any other
            // kind and this call sits outside the try. A missing key and a failed conversion both
            // return default(T), so for int both look like a real 0.
            if (NewSettings.RootElement.TryGetProperty(key, out var element))
            {
                try
                {
                    return JsonSerializer.Deserialize<T>(element);
                }
                catch
                {
                    return default;
                }
            }
            return default;
        }
        /// <summary>
        /// Get a strongly-typed value from the previous settings
        /// </summary>
        public T? GetPreviousValue<T>(string key)
        {
            // Comparing with true folds a null PreviousSettings into the missing-key path, so
            // first-time settings return default(T) for every key.
            if (PreviousSettings?.RootElement.TryGetProperty(key, out var element) == true)
            {
                try
                {
                    return JsonSerializer.Deserialize<T>(element);
                }
                catch
                {
                    return default;
                }
            }
            return default;
        }
    }
    /// <summary>
    /// Represents the state of the connection to the platform
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// Not connected
        /// </summary>
        Disconnected,

        /// <summary>
        /// Connection is being established
        /// </summary>
        Connecting,

        /// <summary>
        /// Connected without device credentials
        /// </summary>
        ConnectedUnauthenticated,

        /// <summary>
        /// Connected with device credentials
        /// </summary>
        ConnectedAuthenticated,

        /// <summary>
        /// Connection was lost and is being re-established
        /// </summary>
        Reconnecting
    }
    /// <summary>
    /// Severity level of a device log entry
    /// </summary>
    public enum DeviceLogLevel
    {
        /// <summary>
        /// Values follow declaration order, from Debug = 0 up to Error = 3, so reordering the
        /// members changes how levels rank against MinimumLevel.
        /// </summary>
        Debug,
        Info,
        Warning,
        Error
    }
    /// <summary>
    /// Handles a named action invoked on the device
    /// </summary>
    public interface IActionHandler
    {
        /// <summary>
        /// The name of the action this handler responds to
        /// </summary>
        string ActionName { get; }
        /// <summary>
        /// Executes the action
        /// </summary>
        Task<ActionResult> HandleAsync(ActionContext context, CancellationToken cancellationToken = default);
    }
    /// <summary>
    /// Persists device credentials
    /// </summary>
    public interface ICredentialStore
    {
        /// <summary>
        /// Loads the stored credentials
        /// </summary>
        Task<DeviceCredentials?> LoadAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Saves the credentials
        /// </summary>
        Task SaveAsync(DeviceCredentials credentials, CancellationToken cancellationToken = default);
        /// <summary>
        /// Deletes the stored credentials
        /// </summary>
        Task DeleteAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Whether credentials are stored
        /// </summary>
        Task<bool> ExistsAsync(CancellationToken cancellationToken = default);
    }
    /// <summary>
    /// Client connecting the device to the platform
    /// </summary>
    public interface IDeviceClient : IAsyncDisposable
    {
        /// <summary>
        /// The unique identifier of the device, once registered
        /// </summary>
        Guid? DeviceId { get; }
        /// <summary>
        /// Current adoption status
        /// </summary>
        AdoptionStatus AdoptionStatus { get; }
        /// <summary>
        /// Current connection state
        /// </summary>
        ConnectionState ConnectionState { get; }
        /// <summary>
        /// Logger sending device logs to the platform
        /// </summary>
        IDeviceLogger Logger { get; }
        /// <summary>
        /// Publisher for device events
        /// </summary>
        IEventPublisher Events { get; }
        /// <summary>
        /// Access to the device settings
        /// </summary>
        ISettingsManager Settings { get; }
        /// <summary>
        /// Reports the device state
        /// </summary>
        Task SetStateAsync(string state, CancellationToken cancellationToken = default);
        /// <summary>
        /// Raised when the adoption status changes
        /// </summary>
        event EventHandler<AdoptionStatusChangedEventArgs> AdoptionStatusChanged;
        /// <summary>
        /// Raised when the connection state changes
        /// </summary>
        event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        /// <summary>
        /// Runs the client until cancelled
        /// </summary>
        Task RunAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Gets the user code used for adoption
        /// </summary>
        string? GetUserCode();
        /// <summary>
        /// Gets when the device code expires
        /// </summary>
        DateTime? GetDeviceCodeExpiresAt();
    }
    /// <summary>
    /// Sends log entries from the device to the platform
    /// </summary>
    public interface IDeviceLogger
    {
        /// <summary>
        /// Whether logging is enabled
        /// </summary>
        bool IsEnabled { get; set; }
        /// <summary>
        /// Minimum level that is sent
        /// </summary>
        DeviceLogLevel MinimumLevel { get; set; }
        Task DebugAsync(string message, string? source = null);
        Task InfoAsync(string message, string? source = null);
        Task WarningAsync(string message, string? source = null);
        Task ErrorAsync(string message, string? source = null);
        Task LogAsync(DeviceLogLevel level, string message, string? source = null);
        Task ErrorAsync(Exception exception, string? message = null, string? source = null);
    }
    /// <summary>
    /// Publishes device events
    /// </summary>
    public interface IEventPublisher
    {
        /// <summary>
        /// Whether publishing is enabled
        /// </summary>
        bool IsEnabled { get; set; }
        Task PublishAsync(string eventName, object payload, CancellationToken cancellationToken = default);
        Task PublishAsync(string eventName, object payload, EventMetadata? metadata, CancellationToken cancellationToken = default);
        Task PublishBatchAsync(IEnumerable<DeviceEvent> events, CancellationToken cancellationToken = default);
    }
    /// <summary>
    /// Provides access to the device settings
    /// </summary>
    public interface ISettingsManager
    {
        /// <summary>
        /// Raised when the settings change
        /// </summary>
        event EventHandler<SettingsChangedEventArgs> SettingsChanged;
        /// <summary>
        /// When the settings were last updated
        /// </summary>
        DateTime? LastUpdated { get; }
        T? Get<T>(string key, T? defaultValue = default);
        T? GetPath<T>(string path, T? defaultValue = default);
        T? GetAll<T>() where T : class;
        JsonDocument? GetRaw();
        bool HasSetting(string key);
        Task RefreshAsync(CancellationToken cancellationToken = default);
    }
}
namespace Dravito.Device.Sdk.Models
{
    /// <summary>
    /// Settings update message from Device.Service
    /// </summary>
    public record SettingsUpdateMessage(
        [property: JsonPropertyName("deviceId")] Guid DeviceId,
        [property: JsonPropertyName("settings")] JsonElement Settings,
        [property: JsonPropertyName("timestamp")] DateTime Timestamp
    );
    /// <summary>
    /// Settings update response
    /// </summary>
    public record SettingsUpdateResponse(
        [property: JsonPropertyName("success")] bool Success,
        [property: JsonPropertyName("error")] string? Error = null
    );
}
namespace Dravito.Device.Sdk.Extensions
{
    /// <summary>
    /// Extension methods for registering Dravito Device SDK services
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Adds the Dravito Device SDK to the service collection with fluent configuration
        /// </summary>
        public static IDravitoDeviceBuilder AddDravitoDevice(
            this IServiceCollection services,
            Action<DeviceOptions> configure)
        {
            // Configure options
            services.Configure(configure);
            // Register credential store (default: file-based)
            services.TryAddSingleton<ICredentialStore>(sp =>
            {
                // This factory runs when the store is first resolved, after every Configure call
                // is in, so a path set by later configuration still counts. It is added with
                // TryAdd, so it yields to a store registered earlier, and UseCredentialStore
                // replaces it.
                var options = sp.GetRequiredService<IOptions<DeviceOptions>>().Value;
                return new FileCredentialStore(options.CredentialStorePath);
            });
            // Register ActionHandlerRegistry as singleton so builder-registered handlers are tracked
            services.TryAddSingleton<ActionHandlerRegistry>();
            // Register HttpClient
            services.AddHttpClient("DravitoDevice");
            // Register device client
            services.AddSingleton<DeviceClient>();
            // This factory reuses the DeviceClient singleton, so both service types give one
            // instance. Builder handlers are attached only when IDeviceClient is first resolved,
            // so code that resolves DeviceClient alone before that sees no handlers.
            services.AddSingleton<IDeviceClient>(sp =>
            {
                var client = sp.GetRequiredService<DeviceClient>();
                // Register action handlers registered via builder.AddActionHandler<T>()
                var registry = sp.GetRequiredService<ActionHandlerRegistry>();
                // The registry resolved here is the instance the builder added, so it lists every
                // AddActionHandler call made before the container was built.
                foreach (var handlerType in registry.HandlerTypes)
                {
                    // ActivatorUtilities builds the handler from its constructor, filling
                    // dependencies from sp, and ignores the transient registration of the type.
                    // Each handler is created once, because this singleton factory runs once.
                    var handler = (IActionHandler)ActivatorUtilities.CreateInstance(sp, handlerType);
                    // Handlers are attached in registration order, so when two handlers name the
                    // same action in any letter case, the later one is kept.
                    client.RegisterActionHandler(handler);
                }
                return client;
            });
            // The builder's constructor removes the registry that TryAdd just registered and adds
            // its own. If AddDravitoDevice is called twice, only the second builder's registry
            // remains, so handlers added through the first builder are dropped.
            return new DravitoDeviceBuilder(services);
        }
        /// <summary>
        /// Adds the Dravito Device SDK as a hosted service to the service collection
        /// </summary>
        public static IDravitoDeviceBuilder AddDravitoDeviceHostedService(
            this IServiceCollection services,
            Action<DeviceOptions> configure)
        {
            // This makes the same registrations as AddDravitoDevice plus the hosted service, and
            // returns the builder so handlers can still be added.
            var builder = services.AddDravitoDevice(configure);
            // Register hosted service
            services.AddHostedService<DeviceHostedService>();
            return builder;
        }
    }
    /// <summary>
    /// Tracks action handler types registered via <see cref="IDravitoDeviceBuilder.AddActionHandler{THandler}"/>.
    /// </summary>
    public class ActionHandlerRegistry
    {
        private readonly List<Type> _handlerTypes = new();

        /// <summary>
        /// This exposes the live list, so a type registered twice appears twice and is instantiated
        /// twice.
        /// </summary>
        public IReadOnlyList<Type> HandlerTypes => _handlerTypes;

        /// <summary>
        /// Only the builder in this assembly adds types, and duplicates are not filtered.
        /// </summary>
        internal void Register(Type handlerType) => _handlerTypes.Add(handlerType);
    }
    /// <summary>
    /// Builder interface for configuring Dravito Device SDK
    /// </summary>
    public interface IDravitoDeviceBuilder
    {
        /// <summary>
        /// Register an action handler
        /// </summary>
        IDravitoDeviceBuilder AddActionHandler<THandler>()
            where THandler : class, IActionHandler;
        /// <summary>
        /// Use a custom credential store
        /// </summary>
        IDravitoDeviceBuilder UseCredentialStore<TStore>()
            where TStore : class, ICredentialStore;
        /// <summary>
        /// Access to the service collection for advanced scenarios
        /// </summary>
        IServiceCollection Services { get; }
    }
    /// <summary>
    /// Internal builder implementation
    /// </summary>
    internal class DravitoDeviceBuilder : IDravitoDeviceBuilder
    {
        private readonly ActionHandlerRegistry _registry;
        public IServiceCollection Services { get; }
        public DravitoDeviceBuilder(IServiceCollection services)
        {
            Services = services;
            // Replace any previously registered registry with this builder's own instance
            var existing = services.FirstOrDefault(d => d.ServiceType == typeof(ActionHandlerRegistry));
            // Only the first matching descriptor is removed. After AddDravitoDevice there is
            // exactly one: the TryAdd registration or a previous builder's instance.
            if (existing != null)
                services.Remove(existing);
            _registry = new ActionHandlerRegistry();
            // The registry is registered as an instance, so types added to _registry after this
            // line are still seen by the container.
            services.AddSingleton(_registry);
        }
        public IDravitoDeviceBuilder AddActionHandler<THandler>()
            where THandler : class, IActionHandler
        {
            _registry.Register(typeof(THandler));
            // This lets THandler be resolved on its own; the copy the client uses comes from
            // ActivatorUtilities, not from this registration.
            Services.AddTransient<THandler>();
            return this;
        }
        public IDravitoDeviceBuilder UseCredentialStore<TStore>()
            where TStore : class, ICredentialStore
        {
            // Replace removes the first ICredentialStore registration, normally the file store
            // factory, and adds TStore as a singleton. Calling this again keeps only the last
            // store.
            Services.Replace(ServiceDescriptor.Singleton<ICredentialStore, TStore>());
            return this;
        }
    }
}
