/*
 * Buffers tag reads raised by ReaderManager and publishes them once per report interval, either as
 * one tagreads batch or as one tagread event per tag, depending on GroupTags. The same polling
 * loop tracks reading sessions. It resets the event counter when reading begins, stops the reader
 * and sets the device Idle when the duration expires, and flushes the buffer and logs the session
 * total when reading ends elsewhere. GPI changes are published immediately instead of being
 * buffered.
 */
using System.Collections.Concurrent;
using Dravito.Device.Sdk.Abstractions;

namespace R700Edge.Handlers;

/// <summary>
/// Background service that buffers tag read events and sends them to the server
/// at the configured report interval. Tags are either batched into a single event
/// or sent individually based on the GroupTags setting.
/// Also handles duration expiration for active reading.
/// </summary>
public class TagEventService : BackgroundService
{
    private readonly ReaderManager _readerManager;
    private readonly IDeviceClient _deviceClient;
    private readonly ILogger<TagEventService> _logger;
    /// <summary>
    /// Reader events add tags while the loop drains them. The bag keeps no order, so tags may be
    /// published in a different order than they were read.
    /// </summary>
    private readonly ConcurrentBag<TagReadEventArgs> _buffer = new();
    /// <summary>
    /// Counts the events sent this session: one per batch when grouping, one per tag otherwise.
    /// </summary>
    private int _totalEventsSent;
    private bool _wasReading;

    public TagEventService(
        ReaderManager readerManager,
        IDeviceClient deviceClient,
        ILogger<TagEventService> logger)
    {
        _readerManager = readerManager;
        _deviceClient = deviceClient;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Subscribe to tag read events
        _readerManager.TagRead += OnTagRead;
        _readerManager.GpiChanged += OnGpiChanged;

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Reset event counter when reading starts
                if (_readerManager.IsReading && !_wasReading)
                {
                    // Only the change from not reading to reading resets the counter, so a running
                    // session's count is not cleared on every pass.
                    _totalEventsSent = 0;
                    _wasReading = true;
                }

                // Check if duration expired and stop reading
                if (_readerManager.HasDurationExpired())
                {
                    _logger.LogInformation("Reading duration expired, stopping reader");
                    _readerManager.Stop();

                    // Flush remaining tags before clearing state
                    await FlushBufferAsync(stoppingToken);

                    _logger.LogInformation("Total events sent during reading session: {TotalEvents}", _totalEventsSent);
                    // Cleared here so the check below does not treat this same stop as an external
                    // one and log the total a second time.
                    _wasReading = false;

                    // Update device state to Idle
                    await _deviceClient.SetStateAsync("Idle", stoppingToken);
                    await _deviceClient.Logger.InfoAsync("RFID reading stopped (duration expired)", "TagEventService");
                }

                // Flush when reading was stopped elsewhere
                if (!_readerManager.IsReading && _wasReading)
                {
                    await FlushBufferAsync(stoppingToken);
                    _logger.LogInformation("Total events sent during reading session: {TotalEvents}", _totalEventsSent);
                    _wasReading = false;
                }

                // Runs on every pass whether or not reading is active. With an empty buffer it
                // returns before publishing anything.
                await FlushBufferAsync(stoppingToken);

                // Read fresh on each pass, so a changed ReportInterval applies from the next wait.
                var interval = _readerManager.CurrentSettings.ReportInterval;
                await Task.Delay(interval, stoppingToken);
            }
        }
        finally
        {
            _readerManager.TagRead -= OnTagRead;
            _readerManager.GpiChanged -= OnGpiChanged;
        }
    }

    private void OnTagRead(object? sender, TagReadEventArgs e)
    {
        _buffer.Add(e);
    }

    private void OnGpiChanged(object? sender, GpiChangedEventArgs e)
    {
        // Not awaited, so the callback does not wait on publishing, and errors from this publish
        // are not observed here.
        _ = _deviceClient.Events.PublishAsync("gpichanged", new { port = e.Port, state = e.State, timestamp = e.Timestamp });
    }

    private static object BuildTagPayload(TagReadEventArgs t)
    {
        // Both fields are added when either one is present, so a tag with a TID but no PC bits is
        // sent with pcBits set to null.
        if (t.Tid != null || t.PcBits != null)
            return new { epc = t.Epc, antenna = t.Antenna, rssi = t.Rssi, timestamp = t.Timestamp, tid = t.Tid, pcBits = t.PcBits };
        return new { epc = t.Epc, antenna = t.Antenna, rssi = t.Rssi, timestamp = t.Timestamp };
    }

    private async Task FlushBufferAsync(CancellationToken cancellationToken)
    {
        var tags = new List<TagReadEventArgs>();
        while (_buffer.TryTake(out var tag))
        {
            tags.Add(tag);
        }

        if (tags.Count == 0)
            return;

        var groupTags = _readerManager.CurrentSettings.GroupTags;
        _logger.LogDebug("Flushing {Count} tags, GroupTags={GroupTags}", tags.Count, groupTags);

        try
        {
            // For example, five buffered tags produce one tagreads event and add 1 to the counter
            // when grouping, or five tagread events and add 5 otherwise.
            if (groupTags)
            {
                await _deviceClient.Events.PublishAsync("tagreads", new
                {
                    tags = tags.Select(t => BuildTagPayload(t)).ToArray()
                }, cancellationToken);
                _logger.LogDebug("Published batched tag read event with {Count} tags", tags.Count);
                _totalEventsSent++;
            }
            else
            {
                var tasks = tags.Select(t =>
                    _deviceClient.Events.PublishAsync("tagread", BuildTagPayload(t), cancellationToken));
                await Task.WhenAll(tasks);
                _logger.LogDebug("Published {Count} individual tag read events", tags.Count);
                _totalEventsSent += tags.Count;
            }
        }
        catch (Exception ex)
        {
            // Publish failures are logged and swallowed so the loop keeps running. The tags taken
            // for this flush are not put back into the buffer.
            _logger.LogError(ex, "Failed to publish tag read event(s)");
        }
    }
}
