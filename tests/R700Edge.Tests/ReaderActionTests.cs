/*
 * Each test builds a TestDevice, usually connects it and starts tag events with optional pushed
 * settings, invokes one handler as the platform would, and checks the ActionResult together with
 * the states and events the recording client kept. Reading runs in the background, so event checks
 * poll with Until; fixed 300 ms pauses appear where a test checks that something did not happen.
 * The tag population is the one TestDevice writes: Epc1 with its TID and user memory, and Epc2.
 */
using System.Text.Json;
using Dravito.Device.Sdk.Abstractions;
using R700Edge.Handlers;

namespace R700Edge.Tests;

/// <summary>
/// The reader's actions and events through their handlers, ReaderManager and TagEventService, on the Octane stand-in.
/// </summary>
public class ReaderActionTests
{
    /// <summary>
    /// Serializes the result data and reads one property as text, so a JSON boolean true comes back
    /// as "True".
    /// </summary>
    private static string? Data(ActionResult result, string name) =>
        JsonSerializer.SerializeToElement(result.Data).GetProperty(name).ToString();

    [Fact]
    public async Task Connect_takes_the_real_path_and_mock_mode_and_fails_for_a_remote_host()
    {
        await using var real = new TestDevice();
        Assert.True(real.Reader.Connect());
        Assert.False(real.Reader.IsMockMode);

        // With mock mode on, Connect succeeds even for a .invalid host, a name that never
        // resolves.
        await using var mock = new TestDevice(hostname: "reader.invalid", mockMode: true);
        Assert.True(mock.Reader.Connect());

        // The same host without mock mode: Connect returns false and StartReading then reports
        // failure instead of throwing.
        await using var unreachable = new TestDevice(hostname: "reader.invalid");
        Assert.False(unreachable.Reader.Connect());
        Assert.False((await unreachable.InvokeAsync<StartReadingHandler>()).IsSuccess);
    }

    [Fact]
    public async Task Startreading_reports_the_field_as_tagread_events_and_stopreading_goes_idle()
    {
        // A short report interval so reads arrive well inside Until's timeout.
        await using var device = await new TestDevice().StartAsync("""{"reportInterval": 100}""");

        Assert.True((await device.InvokeAsync<StartReadingHandler>()).IsSuccess);
        Assert.Equal("Reading", device.Client.States.Last());
        // Waits for Epc2 specifically, showing each tag in the field is reported, not only the
        // first.
        await TestDevice.Until(() => device.Client.EventsNamed("tagread").Any(e => e.GetProperty("epc").GetString() == TestDevice.Epc2));

        var stopped = await device.InvokeAsync<StopReadingHandler>();
        // wasReading tells whether reading was running when the stop arrived.
        Assert.Equal("True", Data(stopped, "wasReading"));
        Assert.Equal("Idle", device.Client.States.Last());
        Assert.False(device.Reader.IsReading);
    }

    [Fact]
    public async Task An_expired_duration_stops_the_reader_after_grouped_tagreads_events()
    {
        await using var device = await new TestDevice().StartAsync("""{"reportInterval": 100, "groupTags": true}""");

        // The duration ends reading by itself; the test never calls StopReading and only waits for
        // Idle.
        Assert.True((await device.InvokeAsync<StartReadingHandler>(new { duration = 1 })).IsSuccess);
        await TestDevice.Until(() => device.Client.States.Last() == "Idle");

        Assert.False(device.Reader.IsReading);
        // With groupTags each report becomes one tagreads event holding a tags array, here both
        // tags, and no single tagread events appear.
        Assert.Contains(device.Client.EventsNamed("tagreads"), e => e.GetProperty("tags").GetArrayLength() >= 2);
        Assert.Empty(device.Client.EventsNamed("tagread"));
    }

    [Fact]
    public async Task Readtagmemory_returns_the_tid_of_the_targeted_tag()
    {
        await using var device = await new TestDevice().StartAsync();

        // Six words are 24 hex digits, the whole of Tid1.
        var result = await device.InvokeAsync<ReadTagMemoryHandler>(new { epc = TestDevice.Epc1, memoryBank = "Tid", wordCount = 6 });

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal(TestDevice.Tid1, Data(result, "data"), ignoreCase: true);
    }

    [Fact]
    public async Task Writetagmemory_changes_what_a_later_read_returns()
    {
        await using var device = await new TestDevice().StartAsync();

        // Writes one word at word 1 of the four-word user memory; reading three words from word 0
        // then gives 0000, BEEF, 0000.
        var written = await device.InvokeAsync<WriteTagMemoryHandler>(new { epc = TestDevice.Epc1, memoryBank = "User", wordPointer = 1, data = "BEEF" });
        var read = await device.InvokeAsync<ReadTagMemoryHandler>(new { epc = TestDevice.Epc1, memoryBank = "User", wordCount = 3 });

        Assert.True(written.IsSuccess, written.ErrorMessage);
        Assert.Equal("0000BEEF0000", Data(read, "data"), ignoreCase: true);
    }

    [Fact]
    public async Task Encodetag_changes_the_epc_that_the_next_reading_reports()
    {
        await using var device = await new TestDevice().StartAsync("""{"reportInterval": 100}""");
        const string newEpc = "300833B2DDD9014000000001";

        // The ops target the old EPC; the pause and clearing Published drop anything from before
        // the encode, so the checks see only the new reading.
        var encoded = await device.InvokeAsync<EncodeTagHandler>(new { newEpc, oldEpc = TestDevice.Epc1 });
        await Task.Delay(300);
        device.Client.Published.Clear();
        await device.InvokeAsync<StartReadingHandler>();

        Assert.True(encoded.IsSuccess, encoded.ErrorMessage);
        await TestDevice.Until(() => device.Client.EventsNamed("tagread").Any(e => e.GetProperty("epc").GetString() == newEpc));
        Assert.DoesNotContain(device.Client.EventsNamed("tagread"), e => e.GetProperty("epc").GetString() == TestDevice.Epc1);
    }

    [Fact]
    public async Task Setgpio_reaches_the_platform_as_gpichanged_only_once_monitoring_is_pushed_on()
    {
        await using var device = await new TestDevice().StartAsync();

        // Setting the output works with monitoring off, and no gpichanged event follows.
        Assert.True((await device.InvokeAsync<SetGpioHandler>(new { port = 2, state = true })).IsSuccess);
        await Task.Delay(300);
        Assert.Empty(device.Client.EventsNamed("gpichanged"));

        device.Client.Push("""{"enableGpioMonitoring": true}""");
        var state = false;
        // Each poll flips port 2 so every call is a real change, and repeats until an event
        // appears, because the push's effect is not awaited.
        await TestDevice.Until(() =>
        {
            device.InvokeAsync<SetGpioHandler>(new { port = 2, state = state = !state }).Wait();
            return device.Client.EventsNamed("gpichanged").Any();
        });
        var gpi = device.Client.EventsNamed("gpichanged").First();
        Assert.Equal(2, gpi.GetProperty("port").GetInt32());
    }

    [Fact]
    public async Task Handlers_refuse_bad_parameters()
    {
        await using var device = await new TestDevice().StartAsync();

        // Missing epc, missing bank and data, or an empty newEpc give MISSING_PARAMETER; writes to
        // Tid or Epc and port 5, outside 1-4, give INVALID_PARAMETER.
        Assert.Equal("MISSING_PARAMETER", (await device.InvokeAsync<ReadTagMemoryHandler>(new { memoryBank = "Tid" })).ErrorCode);
        Assert.Equal("MISSING_PARAMETER", (await device.InvokeAsync<WriteTagMemoryHandler>(new { epc = TestDevice.Epc1 })).ErrorCode);
        Assert.Equal("MISSING_PARAMETER", (await device.InvokeAsync<EncodeTagHandler>(new { newEpc = "" })).ErrorCode);
        Assert.Equal("INVALID_PARAMETER", (await device.InvokeAsync<WriteTagMemoryHandler>(new { epc = TestDevice.Epc1, memoryBank = "Tid", data = "00" })).ErrorCode);
        Assert.Equal("INVALID_PARAMETER", (await device.InvokeAsync<WriteTagMemoryHandler>(new { epc = TestDevice.Epc1, memoryBank = "Epc", data = "00" })).ErrorCode);
        Assert.Equal("INVALID_PARAMETER", (await device.InvokeAsync<SetGpioHandler>(new { port = 5, state = true })).ErrorCode);
    }

    [Fact]
    public async Task Tag_memory_errors_fail_the_action()
    {
        await using var device = await new TestDevice().StartAsync();

        // Forty words run past the six the tag file gives the TID, and the action fails with
        // READ_FAILED.
        var pastEnd = await device.InvokeAsync<ReadTagMemoryHandler>(new { epc = TestDevice.Epc1, memoryBank = "Tid", wordCount = 40 });
        Assert.Equal("READ_FAILED", pastEnd.ErrorCode);

        // Called directly, the handler lets the ArgumentException for an unknown bank escape;
        // DispatchActionAsync turns it into an error code.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            device.InvokeAsync<ReadTagMemoryHandler>(new { epc = TestDevice.Epc1, memoryBank = "Flash" }));
    }
}
