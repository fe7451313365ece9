/*
 * Holds the latest settings object from the platform as a JsonDocument. Apply replaces the whole
 * object, whether it comes from a hub push or from RefreshAsync through GetSettingsAsync, and
 * raises SettingsChanged with the top-level keys that were added, removed or changed. The getters
 * look up keys case-insensitively, deserialize with web defaults, and fall back to the given
 * default when a key is missing or does not convert. Until the first settings arrive, every getter
 * returns its default.
 */
using System.Text.Json;
using Dravito.Device.Sdk.Abstractions;
using Dravito.Device.Sdk.Models;
using Microsoft.Extensions.Logging;

namespace Dravito.Device.Sdk.Services
{
    /// <summary>
    /// Holds the settings the platform gives the device and tells of their changes
    /// </summary>
    internal class SettingsManager : ISettingsManager
    {
        private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);
        private readonly DeviceClient _client;
        private readonly ILogger _logger;
        /// <summary>
        /// Null until the first Apply; after that it is replaced as a whole, never edited.
        /// </summary>
        private JsonDocument? _settings;

        public event EventHandler<SettingsChangedEventArgs>? SettingsChanged;

        public DateTime? LastUpdated { get; private set; }

        public SettingsManager(DeviceClient client, ILogger logger)
        {
            _client = client;
            _logger = logger;
        }

        public T? Get<T>(string key, T? defaultValue = default)
        {
            // Only top-level keys are looked up; for nested values use GetPath.
            return _settings != null && TryGetProperty(_settings.RootElement, key, out var element)
                ? Read(element, defaultValue)
                : defaultValue;
        }

        public T? GetPath<T>(string path, T? defaultValue = default)
        {
            if (_settings == null)
                return defaultValue;

            var element = _settings.RootElement;
            // Each dot-separated segment goes one object deeper, so "reader.antennas" reads
            // settings["reader"]["antennas"]. A missing segment, or a non-object part of the way,
            // gives the default, and a key that itself contains a dot cannot be reached.
            foreach (var key in path.Split('.'))
            {
                if (!TryGetProperty(element, key, out element))
                    return defaultValue;
            }
            return Read(element, defaultValue);
        }

        public T? GetAll<T>() where T : class
        {
            try
            {
                // Null both before any settings arrive and when the object does not map to T.
                return _settings?.RootElement.Deserialize<T>(_jsonOptions);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public JsonDocument? GetRaw() => _settings;

        public bool HasSetting(string key) => _settings != null && TryGetProperty(_settings.RootElement, key, out _);

        public async Task RefreshAsync(CancellationToken cancellationToken = default)
        {
            var settings = await _client.GetSettingsAsync(cancellationToken);
            // When the hub is down, nothing happens and the current settings are kept.
            if (settings.HasValue)
            {
                Apply(settings.Value);
            }
        }

        /// <summary>
        /// Takes in the settings given by the platform
        /// </summary>
        internal SettingsUpdateResponse Apply(JsonElement settings)
        {
            try
            {
                var previous = _settings;
                // A copy is parsed so the stored settings do not depend on the document the
                // incoming element belongs to.
                var next = JsonDocument.Parse(settings.GetRawText());
                // EnumerateObject throws when the root is not an object, and ToDictionary throws
                // on duplicate property names. Either failure lands in the catch below before
                // _settings is replaced, so the old settings stay.
                var oldProperties = previous?.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value) ?? new();
                var newProperties = next.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value);
                // Example: old {a:1,b:2} and new {a:1,b:3,c:4} give [b, c], while old {a:1} and
                // new {} give [a]. Key matching here is case-sensitive, unlike the getters, so a
                // change from "Power" to "power" lists both keys.
                var changedKeys = newProperties
                    .Where(p => !oldProperties.TryGetValue(p.Key, out var old) || !JsonElement.DeepEquals(old, p.Value))
                    .Select(p => p.Key)
                    .Concat(oldProperties.Keys.Where(k => !newProperties.ContainsKey(k)))
                    .ToList();

                _settings = next;
                // Updated on every successful apply, even when nothing changed.
                LastUpdated = DateTime.UtcNow;

                // Identical settings raise no event.
                if (changedKeys.Count > 0)
                {
                    SettingsChanged?.Invoke(this, new SettingsChangedEventArgs
                    {
                        NewSettings = next,
                        PreviousSettings = previous,
                        ChangedKeys = changedKeys
                    });
                }
                return new SettingsUpdateResponse(true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to apply settings");
                // For a push, this failure goes back to the platform as the result of the call.
                return new SettingsUpdateResponse(false, ex.Message);
            }
        }

        private static T? Read<T>(JsonElement element, T? defaultValue)
        {
            try
            {
                // JSON null deserializes to null for a reference type rather than to the default,
                // so Get<string>("x", "d") on {"x": null} gives null.
                return element.Deserialize<T>(_jsonOptions);
            }
            catch (JsonException)
            {
                return defaultValue;
            }
        }

        private static bool TryGetProperty(JsonElement element, string key, out JsonElement value)
        {
            value = default;
            if (element.ValueKind != JsonValueKind.Object)
                return false;
            foreach (var property in element.EnumerateObject())
            {
                // When names differ only in letter case, the first match in document order wins.
                if (property.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
            return false;
        }
    }
}
