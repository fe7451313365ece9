/*
 * Stops tag reading unconditionally and sets the device state to Idle. It always returns success,
 * and the response reports whether the reader had been reading.
 */
using Dravito.Device.Sdk.Abstractions;

namespace R700Edge.Handlers;

/// <summary>
/// Action handler for stopping RFID tag reading.
/// </summary>
public class StopReadingHandler : IActionHandler
{
    public string ActionName => "stopreading";

    private readonly ILogger<StopReadingHandler> _logger;
    private readonly ReaderManager _readerManager;

    public StopReadingHandler(ILogger<StopReadingHandler> logger, ReaderManager readerManager)
    {
        _logger = logger;
        _readerManager = readerManager;
    }

    public async Task<ActionResult> HandleAsync(ActionContext context, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stopping RFID reading for device {DeviceId}", context.DeviceId);

        // Captured before Stop so that the log text and the wasReading field describe the state
        // before this command. TagEventService flushes the remaining buffered tags once it sees
        // IsReading false while its own session flag is still set.
        var wasReading = _readerManager.IsReading;

        // Stop the reader
        _readerManager.Stop();

        // Update device state back to Idle
        await context.DeviceClient.SetStateAsync("Idle", cancellationToken);

        // Log via device logger
        await context.DeviceClient.Logger.InfoAsync(
            wasReading ? "RFID reading stopped by command" : "Stop command received (reader was not reading)",
            "StopReadingHandler");

        return ActionResult.Success(new
        {
            stopped = true,
            wasReading
        });
    }
}
