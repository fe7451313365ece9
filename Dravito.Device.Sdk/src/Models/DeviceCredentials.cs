namespace Dravito.Device.Sdk.Models
{
    /// <summary>
    /// Credentials the platform issues to an adopted device
    /// </summary>
    public class DeviceCredentials
    {
        /// <summary>
        /// The unique identifier of the device
        /// </summary>
        public Guid DeviceId { get; set; }
        /// <summary>
        /// Bearer token for the device hub
        /// </summary>
        public string AccessToken { get; set; } = string.Empty;
    }
}
