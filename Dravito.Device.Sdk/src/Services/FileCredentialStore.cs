/*
 * Keeps the credentials as a single JSON file at the given path, using web defaults: camelCase
 * names on write and case-insensitive names on read. A missing file makes LoadAsync return null,
 * which is what sends DeviceClient into adoption. Deleting the file therefore forces the device to
 * be adopted again.
 */
using System.Text.Json;
using Dravito.Device.Sdk.Abstractions;
using Dravito.Device.Sdk.Models;

namespace Dravito.Device.Sdk.Services
{
    /// <summary>
    /// Keeps the device credentials as JSON in a file
    /// </summary>
    public class FileCredentialStore : ICredentialStore
    {
        private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);
        private readonly string _path;

        public FileCredentialStore(string path)
        {
            _path = path;
        }

        public async Task<DeviceCredentials?> LoadAsync(CancellationToken cancellationToken = default)
        {
            if (!File.Exists(_path))
                return null;
            await using var stream = File.OpenRead(_path);
            // A file holding JSON null also gives null; malformed JSON throws JsonException to the
            // caller.
            return await JsonSerializer.DeserializeAsync<DeviceCredentials>(stream, _jsonOptions, cancellationToken);
        }

        public async Task SaveAsync(DeviceCredentials credentials, CancellationToken cancellationToken = default)
        {
            // GetFullPath is needed because a bare name such as "device-credentials.json" has an
            // empty directory name, and CreateDirectory throws on an empty path.
            var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (directory != null)
                Directory.CreateDirectory(directory);
            // File.Create truncates an existing file, so the old credentials are overwritten.
            await using var stream = File.Create(_path);
            await JsonSerializer.SerializeAsync(stream, credentials, _jsonOptions, cancellationToken);
        }

        public Task DeleteAsync(CancellationToken cancellationToken = default)
        {
            // File.Delete does not throw when the file is already gone.
            File.Delete(_path);
            return Task.CompletedTask;
        }

        public Task<bool> ExistsAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(File.Exists(_path));
        }
    }
}
