/*
 * Validates a tag-memory write, rejects the EPC and TID banks, then passes the request to
 * ReaderManager.WriteTagMemoryAsync and maps its success and error tuple to an ActionResult. The
 * checks run in the order epc, data, bank, so a request missing both epc and data reports only the
 * missing epc.
 */
using Dravito.Device.Sdk.Abstractions;

namespace R700Edge.Handlers;

/// <summary>
/// Action handler for writing directly to tag memory.
/// Writes to a specific memory bank (User, EPC words, etc.) at a given word pointer.
/// Use "encodetag" for EPC changes.
/// </summary>
public class WriteTagMemoryHandler : IActionHandler
{
    public string ActionName => "writetagmemory";

    private readonly ILogger<WriteTagMemoryHandler> _logger;
    private readonly ReaderManager _readerManager;

    public WriteTagMemoryHandler(ILogger<WriteTagMemoryHandler> logger, ReaderManager readerManager)
    {
        _logger = logger;
        _readerManager = readerManager;
    }

    public async Task<ActionResult> HandleAsync(ActionContext context, CancellationToken cancellationToken = default)
    {
        var epc = context.GetParameter<string>("epc");
        // Defaults to User when the caller gives no bank.
        var memoryBank = context.GetParameter<string>("memoryBank") ?? "User";
        var wordPointer = context.GetParameter("wordPointer", 0);
        var data = context.GetParameter<string>("data");
        var accessPassword = context.GetParameter<string>("accessPassword");

        if (string.IsNullOrEmpty(epc))
        {
            return ActionResult.Failure("epc is required", "MISSING_PARAMETER");
        }

        if (string.IsNullOrEmpty(data))
        {
            return ActionResult.Failure("data is required", "MISSING_PARAMETER");
        }

        // The bank is compared in lowercase, so "EPC", "Epc" and "epc" are all rejected with a
        // pointer to encodetag. The caller's original spelling is still what goes to the reader
        // and is echoed back.
        var normalizedBank = memoryBank.ToLowerInvariant();
        if (normalizedBank == "epc")
        {
            return ActionResult.Failure("Use the 'encodetag' action to write to EPC memory", "INVALID_PARAMETER");
        }
        if (normalizedBank == "tid")
        {
            return ActionResult.Failure("TID memory bank is read-only", "INVALID_PARAMETER");
        }

        _logger.LogInformation("Writing {Bank} memory on tag {Epc} (offset={Offset}, data={Data})",
            memoryBank, epc, wordPointer, data);

        // The data string is passed on as given, because this handler checks only that it is not
        // empty and does not check its format or length.
        var (success, error) = await _readerManager.WriteTagMemoryAsync(epc, memoryBank, wordPointer, data, accessPassword);

        if (!success)
        {
            await context.DeviceClient.Logger.WarningAsync($"Tag memory write failed: {error}", "WriteTagMemoryHandler");
            return ActionResult.Failure(error ?? "Unknown error", "WRITE_FAILED");
        }

        await context.DeviceClient.Logger.InfoAsync($"Wrote {memoryBank} memory on tag {epc}", "WriteTagMemoryHandler");

        // The response confirms the tag, bank and offset but does not echo the written data.
        return ActionResult.Success(new
        {
            epc,
            memoryBank,
            wordPointer,
            success = true
        });
    }
}
