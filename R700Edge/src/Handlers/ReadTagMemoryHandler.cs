/*
 * Validates a tag-memory read request, passes it to ReaderManager.ReadTagMemoryAsync and turns the
 * returned success, data and error tuple into an ActionResult. All parameters are gathered first
 * and the EPC is checked next, so a missing EPC fails before any log entry or reader call.
 */
using Dravito.Device.Sdk.Abstractions;

namespace R700Edge.Handlers;

/// <summary>
/// Action handler for reading tag memory.
/// Supports reading from any memory bank (EPC, TID, User) at a specific tag selected by EPC.
/// </summary>
public class ReadTagMemoryHandler : IActionHandler
{
    public string ActionName => "readtagmemory";

    private readonly ILogger<ReadTagMemoryHandler> _logger;
    private readonly ReaderManager _readerManager;

    public ReadTagMemoryHandler(ILogger<ReadTagMemoryHandler> logger, ReaderManager readerManager)
    {
        _logger = logger;
        _readerManager = readerManager;
    }

    public async Task<ActionResult> HandleAsync(ActionContext context, CancellationToken cancellationToken = default)
    {
        var epc = context.GetParameter<string>("epc");
        // A missing bank falls back to Tid, and the string goes to the reader unchanged in
        // whatever case the caller sent.
        var memoryBank = context.GetParameter<string>("memoryBank") ?? "Tid";
        var wordPointer = context.GetParameter("wordPointer", 0);
        var wordCount = context.GetParameter("wordCount", 4);
        var accessPassword = context.GetParameter<string>("accessPassword");

        if (string.IsNullOrEmpty(epc))
        {
            return ActionResult.Failure("epc is required", "MISSING_PARAMETER");
        }

        _logger.LogInformation("Reading {Bank} memory from tag {Epc} (offset={Offset}, count={Count})",
            memoryBank, epc, wordPointer, wordCount);

        var (success, data, error) = await _readerManager.ReadTagMemoryAsync(epc, memoryBank, wordPointer, wordCount, accessPassword);

        if (!success)
        {
            await context.DeviceClient.Logger.WarningAsync($"Tag memory read failed: {error}", "ReadTagMemoryHandler");
            // A failed read with no error text still returns the message "Unknown error" under
            // code READ_FAILED.
            return ActionResult.Failure(error ?? "Unknown error", "READ_FAILED");
        }

        await context.DeviceClient.Logger.InfoAsync($"Read {memoryBank} memory from tag {epc}: {data}", "ReadTagMemoryHandler");

        // The response echoes the inputs with defaults applied. For example, a call with only an
        // EPC reports memoryBank Tid, wordPointer 0 and wordCount 4 alongside the data.
        return ActionResult.Success(new
        {
            epc,
            memoryBank,
            wordPointer,
            wordCount,
            data
        });
    }
}
