/*
 * Drives one GPO output of the reader. It range-checks the port, calls ReaderManager.SetGpo
 * synchronously and reports the port and requested state back to the caller.
 */
using Dravito.Device.Sdk.Abstractions;

namespace R700Edge.Handlers;

/// <summary>
/// Action handler for setting GPIO output port state.
/// Controls the GPO ports on the Impinj R700 reader.
/// </summary>
public class SetGpioHandler : IActionHandler
{
    public string ActionName => "setgpio";

    private readonly ILogger<SetGpioHandler> _logger;
    private readonly ReaderManager _readerManager;

    public SetGpioHandler(ILogger<SetGpioHandler> logger, ReaderManager readerManager)
    {
        _logger = logger;
        _readerManager = readerManager;
    }

    public async Task<ActionResult> HandleAsync(ActionContext context, CancellationToken cancellationToken = default)
    {
        // Port is requested with 0 as its default, which lies outside 1 to 4. A request without a
        // port therefore fails the range check below with INVALID_PARAMETER and never reaches the
        // reader.
        var port = context.GetParameter("port", 0);
        var state = context.GetParameter<bool>("state");

        if (port < 1 || port > 4)
        {
            return ActionResult.Failure("port must be between 1 and 4", "INVALID_PARAMETER");
        }

        // Both logs show the boolean as HIGH or LOW. For example, port 3 with state true logs
        // "Setting GPO port 3 to HIGH".
        _logger.LogInformation("Setting GPO port {Port} to {State}", port, state ? "HIGH" : "LOW");

        var success = _readerManager.SetGpo(port, state);

        if (!success)
        {
            await context.DeviceClient.Logger.WarningAsync(
                $"Failed to set GPO port {port}",
                "SetGpioHandler");

            return ActionResult.Failure("Failed to set GPO", "GPIO_FAILED");
        }

        await context.DeviceClient.Logger.InfoAsync(
            $"GPO port {port} set to {(state ? "HIGH" : "LOW")}",
            "SetGpioHandler");

        return ActionResult.Success(new
        {
            port,
            state
        });
    }
}
