using Dravito.Device.Sdk.Abstractions;
using Microsoft.Extensions.Hosting;

namespace Dravito.Device.Sdk.Services
{
    /// <summary>
    /// Runs the device client for the life of the host
    /// </summary>
    public class DeviceHostedService : BackgroundService
    {
        private readonly IDeviceClient _deviceClient;

        public DeviceHostedService(IDeviceClient deviceClient)
        {
            _deviceClient = deviceClient;
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The returned task runs for as long as the client's run loop does; host shutdown
            // cancels it through stoppingToken.
            return _deviceClient.RunAsync(stoppingToken);
        }
    }
}
