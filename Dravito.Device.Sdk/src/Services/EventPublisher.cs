/*
 * Publishes events as "PublishEvent" hub messages that carry the name, payload and timestamp,
 * through the client's connection. An event that cannot be sent is only logged as a warning, so
 * events are never queued or retried. A disabled publisher drops everything, batches included.
 */
using Dravito.Device.Sdk.Abstractions;
using Microsoft.Extensions.Logging;

namespace Dravito.Device.Sdk.Services
{
    /// <summary>
    /// Publishes device events to the platform
    /// </summary>
    internal class EventPublisher : IEventPublisher
    {
        private readonly DeviceClient _client;
        private readonly ILogger _logger;

        public bool IsEnabled { get; set; } = true;

        public EventPublisher(DeviceClient client, ILogger logger)
        {
            _client = client;
            _logger = logger;
        }

        public Task PublishAsync(string eventName, object payload, CancellationToken cancellationToken = default)
        {
            return PublishAsync(eventName, payload, null, cancellationToken);
        }

        public async Task PublishAsync(string eventName, object payload, EventMetadata? metadata, CancellationToken cancellationToken = default)
        {
            if (!IsEnabled)
                return;

            // Only the timestamp is taken from the metadata; when none is given, the UTC time of
            // sending is used.
            var timestamp = metadata?.Timestamp ?? DateTime.UtcNow;
            if (!await _client.SendAsync("PublishEvent", [eventName, payload, timestamp], cancellationToken))
            {
                _logger.LogWarning("Event {EventName} not sent: not connected to the platform", eventName);
            }
        }

        public async Task PublishBatchAsync(IEnumerable<DeviceEvent> events, CancellationToken cancellationToken = default)
        {
            // Events are sent one at a time, in order; a failed send does not stop the rest of the
            // batch.
            foreach (var deviceEvent in events)
            {
                await PublishAsync(deviceEvent.EventName, deviceEvent.Payload, deviceEvent.Metadata, cancellationToken);
            }
        }
    }
}
