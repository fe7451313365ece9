/*
 * Handles the "encodetag" action. It reads newEpc, and optionally oldEpc and accessPassword, from
 * the action parameters and passes them to ReaderManager.EncodeTagAsync. The outcome is reported
 * twice: as the action result and as a device log entry, which goes to the platform or to the
 * local log. When no oldEpc is given, logs show "any" in its place.
 */
using Dravito.Device.Sdk.Abstractions;

namespace R700Edge.Handlers;

/// <summary>
/// Action handler for writing a new EPC to a tag, optionally selected by its current EPC.
/// </summary>
public class EncodeTagHandler : IActionHandler
{
    public string ActionName => "encodetag";

    private readonly ILogger<EncodeTagHandler> _logger;
    private readonly ReaderManager _readerManager;

    public EncodeTagHandler(ILogger<EncodeTagHandler> logger, ReaderManager readerManager)
    {
        _logger = logger;
        _readerManager = readerManager;
    }

    public async Task<ActionResult> HandleAsync(ActionContext context, CancellationToken cancellationToken = default)
    {
        var newEpc = context.GetParameter<string>("newEpc");
        var oldEpc = context.GetParameter<string>("oldEpc");
        var accessPassword = context.GetParameter<string>("accessPassword");

        // Only newEpc is required, and an empty string counts as missing; its format is not
        // checked here.
        if (string.IsNullOrEmpty(newEpc))
        {
            return ActionResult.Failure("newEpc is required", "MISSING_PARAMETER");
        }

        _logger.LogInformation("Encoding tag {OldEpc} with new EPC {NewEpc}", oldEpc ?? "any", newEpc);

        var (success, error) = await _readerManager.EncodeTagAsync(newEpc, oldEpc, accessPassword);

        if (!success)
        {
            await context.DeviceClient.Logger.WarningAsync($"Tag encode failed: {error}", "EncodeTagHandler");
            // An error text of null becomes "Unknown error", with the code ENCODE_FAILED.
            return ActionResult.Failure(error ?? "Unknown error", "ENCODE_FAILED");
        }

        await context.DeviceClient.Logger.InfoAsync($"Encoded tag {oldEpc ?? "any"} with EPC {newEpc}", "EncodeTagHandler");

        // Echoes both EPCs back; oldEpc is null when it was not given.
        return ActionResult.Success(new
        {
            oldEpc,
            newEpc,
            success = true
        });
    }
}
