namespace Dravito.Device.Sdk
{
    /// <summary>
    /// Options of the device's link to the Dravito platform
    /// </summary>
    public class DeviceOptions
    {
        /// <summary>
        /// Base address of the platform (HTTP endpoints and the device hub)
        /// </summary>
        public string ServerUrl { get; set; } = "http://localhost:5080";
        /// <summary>
        /// File in which the device credentials are kept
        /// </summary>
        public string CredentialStorePath { get; set; } = "device-credentials.json";
    }
}
