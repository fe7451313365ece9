/*
 * Starts tag reading through ReaderManager.Start and, only if that succeeds, sets the device state
 * to Reading and logs the mode. This handler does not time the duration. TagEventService polls
 * HasDurationExpired, and when it reports true it stops the reader and sets the state back to
 * Idle.
 */
using Dravito.Device.Sdk.Abstractions;

namespace R700Edge.Handlers;

/// <summary>
/// Action handler for starting RFID tag reading with optional duration.
/// </summary>
public class StartReadingHandler : IActionHandler
{
    public string ActionName => "startreading";

    private readonly ILogger<StartReadingHandler> _logger;
    private readonly ReaderManager _readerManager;

    public StartReadingHandler(ILogger<StartReadingHandler> logger, ReaderManager readerManager)
    {
        _logger = logger;
        _readerManager = readerManager;
    }

    public async Task<ActionResult> HandleAsync(ActionContext context, CancellationToken cancellationToken = default)
    {
        // A null duration means reading with no end and is logged as "indefinite". The same value
        // goes unchanged to Start and into the response.
        var duration = context.GetParameter<int?>("duration");

        _logger.LogInformation(
            "Starting RFID reading for device {DeviceId}, duration: {Duration}",
            context.DeviceId,
            duration?.ToString() ?? "indefinite");

        // Start the reader
        var success = _readerManager.Start(duration);

        // On failure the device state stays as it was, because SetStateAsync is only reached after
        // a successful start.
        if (!success)
        {
            await context.DeviceClient.Logger.WarningAsync(
                "Failed to start RFID reader",
                "StartReadingHandler");

            return ActionResult.Failure("Failed to start reader", "READER_START_FAILED");
        }

        // Update device state to Reading
        await context.DeviceClient.SetStateAsync("Reading", cancellationToken);

        // Log via device logger
        await context.DeviceClient.Logger.InfoAsync(
            duration.HasValue
                ? $"Started RFID reading for {duration}s"
                : "Started RFID reading (indefinite)",
            "StartReadingHandler");

        return ActionResult.Success(new
        {
            started = true,
            duration
        });
    }
}
