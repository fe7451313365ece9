/*
 * Sends device log entries as "Log" hub messages, carrying the level name, message and source,
 * through the client's connection. Entries are dropped when the logger is disabled or their level
 * is below MinimumLevel. Entries that cannot be sent go to the local ILogger instead, marked as
 * not sent.
 */
using Dravito.Device.Sdk.Abstractions;
using Microsoft.Extensions.Logging;

namespace Dravito.Device.Sdk.Services
{
    /// <summary>
    /// Sends device log entries to the platform, or to the local log while the hub is down
    /// </summary>
    internal class DeviceLogger : IDeviceLogger
    {
        private readonly DeviceClient _client;
        private readonly ILogger _logger;

        public bool IsEnabled { get; set; } = true;
        public DeviceLogLevel MinimumLevel { get; set; } = DeviceLogLevel.Info;

        public DeviceLogger(DeviceClient client, ILogger logger)
        {
            _client = client;
            _logger = logger;
        }

        public Task DebugAsync(string message, string? source = null) => LogAsync(DeviceLogLevel.Debug, message, source);
        public Task InfoAsync(string message, string? source = null) => LogAsync(DeviceLogLevel.Info, message, source);
        public Task WarningAsync(string message, string? source = null) => LogAsync(DeviceLogLevel.Warning, message, source);
        public Task ErrorAsync(string message, string? source = null) => LogAsync(DeviceLogLevel.Error, message, source);

        public Task ErrorAsync(Exception exception, string? message = null, string? source = null)
        {
            // With a message the text becomes "message: exception message", for example "Write
            // failed: Timeout"; the stack trace is not sent.
            return LogAsync(DeviceLogLevel.Error, message == null ? exception.Message : $"{message}: {exception.Message}", source);
        }

        public async Task LogAsync(DeviceLogLevel level, string message, string? source = null)
        {
            // The levels are compared by their enum values.
            if (!IsEnabled || level < MinimumLevel)
                return;

            if (!await _client.SendAsync("Log", [level.ToString(), message, source]))
            {
                // Any level not listed, Error included, is logged locally as Error.
                _logger.Log(level switch
                {
                    DeviceLogLevel.Debug => LogLevel.Debug,
                    DeviceLogLevel.Info => LogLevel.Information,
                    DeviceLogLevel.Warning => LogLevel.Warning,
                    _ => LogLevel.Error
                }, "Device log (not sent) {Source}: {Message}", source, message);
            }
        }
    }
}
