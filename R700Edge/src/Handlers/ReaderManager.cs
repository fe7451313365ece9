/*
 * Wraps one Impinj reader in a connect, start, stop and disconnect lifecycle, and passes its tag
 * reads and GPI changes on as the TagRead and GpiChanged events. Settings come from the device
 * client's settings store each time Connect runs. OnSettingsChanged either reapplies them in place
 * or runs a background disconnect and reconnect when a hardware-level value changes. Mock mode
 * fakes the connection, GPO and tag memory operations. Mock tags keeps the real connection but
 * feeds TagRead from a timed loop over a fixed EPC list. Connect, Start, Stop, Disconnect and
 * HasDurationExpired share one lock; the memory operations turn RF on for their duration when no
 * reading is active.
 */
using Impinj.OctaneSdk;
using R700Edge.Models;
using Dravito.Device.Sdk.Abstractions;

namespace R700Edge.Handlers;

/// <summary>
/// Manages the connection and operations with the Impinj R700 RFID reader.
/// Supports dynamic settings via DeviceClient and mock mode for testing.
/// </summary>
public class ReaderManager : IDisposable
{
    /// <summary>
    /// One SDK reader instance, created in the constructor and reused across every disconnect and
    /// reconnect; it is readonly, so it is never replaced.
    /// </summary>
    private readonly ImpinjReader _reader;
    private readonly ILogger<ReaderManager> _logger;
    /// <summary>
    /// Used to resolve IDeviceClient lazily on first need rather than in the constructor, so the
    /// device client is not requested until settings are first read.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    // Constructor configuration (fallback values)
    private readonly string _defaultHostname;

    // Mock mode configuration
    private readonly bool _mockMode;
    /// <summary>
    /// Affects only the tag stream: with this set and _mockMode off, connection, settings and GPO
    /// go to hardware, while Start feeds TagRead from the mock loop.
    /// </summary>
    private readonly bool _mockTags;
    /// <summary>
    /// Read once at construction; the EPC list is generated from it a single time, so the same mock
    /// EPCs repeat for the lifetime of the instance.
    /// </summary>
    private readonly int _mockTagCount;
    /// <summary>
    /// Pause between full passes over the mock EPC list, not between single tags; each pass raises
    /// one TagRead per EPC back to back.
    /// </summary>
    private readonly int _mockIntervalMs;

    /// <summary>
    /// Cached by GetDeviceClient, which also subscribes OnSettingsChanged at that moment, so
    /// settings changes are only observed after the first Connect or other settings read.
    /// </summary>
    private IDeviceClient? _deviceClient;
    private bool _isConnected;
    private bool _isReading;
    private bool _disposed;
    /// <summary>
    /// Set by Start and cleared by Stop; Disconnect keeps them, which lets the reconnect path in
    /// OnSettingsChanged pass _readingDuration back to Start.
    /// </summary>
    private DateTime? _readingStartTime;
    private int? _readingDuration;
    /// <summary>
    /// Last settings loaded or applied; SettingsRequireReconnect compares fresh values against it,
    /// and OnReaderGpiChanged checks its GPIO flag on every event.
    /// </summary>
    private ReaderSettings _currentSettings;
    private bool _settingsSubscribed;

    // Mock mode state
    private CancellationTokenSource? _mockCts;
    /// <summary>
    /// Held so StopMockTagGeneration can wait for the loop to exit before it disposes the token
    /// source.
    /// </summary>
    private Task? _mockTask;
    private readonly List<string> _mockEpcs;
    /// <summary>
    /// Shared by EPC generation in the constructor and by the antenna and RSSI picks in the mock
    /// loop.
    /// </summary>
    private readonly Random _random = new();

    // GPI event subscription state
    private bool _gpiSubscribed;

    /// <summary>
    /// These getters read the flags without taking _lock.
    /// </summary>
    public bool IsConnected => _isConnected;
    public bool IsReading => _isReading;
    public bool IsMockMode => _mockMode;
    public ReaderSettings CurrentSettings => _currentSettings;

    /// <summary>
    /// Raised when a tag is read by the reader.
    /// </summary>
    public event EventHandler<TagReadEventArgs>? TagRead;

    /// <summary>
    /// Raised when a GPI port state changes.
    /// </summary>
    public event EventHandler<GpiChangedEventArgs>? GpiChanged;

    /// <summary>
    /// Taken by Connect, Start, Stop, Disconnect and HasDurationExpired; SetGpo, the tag memory
    /// operations and the settings handler run without it.
    /// </summary>
    private readonly object _lock = new();

    public ReaderManager(ILogger<ReaderManager> logger, IConfiguration configuration, IServiceProvider serviceProvider)
    {
        _reader = new ImpinjReader();
        _logger = logger;
        _serviceProvider = serviceProvider;

        // Used as the initial hostname, and again whenever stored settings carry an empty
        // Hostname.
        _defaultHostname = configuration["Reader:Hostname"] ?? "127.0.0.1";

        // Load mock mode configuration
        _mockMode = configuration.GetValue<bool>("Reader:MockMode", false);
        _mockTags = configuration.GetValue<bool>("Reader:MockTags", false);
        _mockTagCount = configuration.GetValue<int>("Reader:MockTagCount", 5);
        _mockIntervalMs = configuration.GetValue<int>("Reader:MockIntervalMs", 500);

        // Placeholder until Connect loads the real settings through GetSettings.
        _currentSettings = new ReaderSettings { Hostname = _defaultHostname };

        // Generate mock EPCs
        _mockEpcs = GenerateMockEpcs(_mockTagCount);

        if (_mockMode)
        {
            _logger.LogWarning("Reader is running in MOCK MODE - no real hardware connection");
        }
        // Covers the mixed case; when both flags are set, only the full mock warning above is
        // logged.
        if (_mockTags && !_mockMode)
        {
            _logger.LogWarning("Reader will connect to real hardware but generate MOCK TAGS (no antennas needed)");
        }
    }

    /// <summary>
    /// Each EPC is 12 random bytes written as 24 uppercase hex characters: BitConverter.ToString
    /// gives text like "3F-A0-…", and removing the dashes leaves "3FA0…". A count of zero or less
    /// gives an empty list, so mock reading then raises no tags.
    /// </summary>
    private List<string> GenerateMockEpcs(int count)
    {
        var epcs = new List<string>();
        for (var i = 0; i < count; i++)
        {
            var bytes = new byte[12];
            _random.NextBytes(bytes);
            epcs.Add(BitConverter.ToString(bytes).Replace("-", ""));
        }
        return epcs;
    }

    /// <summary>
    /// Resolves the device client once and caches it. GetRequiredService throws
    /// InvalidOperationException when none is registered. That exception is not an
    /// OctaneSdkException, so it propagates out of Connect instead of becoming a false return.
    /// </summary>
    private IDeviceClient GetDeviceClient()
    {
        if (_deviceClient == null)
        {
            _deviceClient = _serviceProvider.GetRequiredService<IDeviceClient>();

            // Subscribe to settings changes
            if (!_settingsSubscribed)
            {
                // The only place the handler is attached, which is why Dispose unhooks it only
                // when _deviceClient is set.
                _deviceClient.Settings.SettingsChanged += OnSettingsChanged;
                _settingsSubscribed = true;
            }
        }
        return _deviceClient;
    }

    private ReaderSettings GetSettings()
    {
        var settings = GetDeviceClient().Settings.GetAll<ReaderSettings>();
        if (settings != null)
        {
            // Ensure hostname has a fallback
            if (string.IsNullOrEmpty(settings.Hostname))
                settings.Hostname = _defaultHostname;

            return settings;
        }

        return new ReaderSettings { Hostname = _defaultHostname };
    }

    /// <summary>
    /// Runs on whatever thread raises SettingsChanged, without _lock. It rereads all settings and
    /// then takes one of three paths. When disconnected, it only records them, and Connect rereads
    /// them anyway. When connected with a reconnect-level change, it schedules a background
    /// disconnect, pause, connect and optional restart. Any other change while connected goes
    /// straight to ApplySettings.
    /// </summary>
    private void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
    {
        _logger.LogInformation("Settings changed: {Keys}", string.Join(", ", e.ChangedKeys));
        _logger.LogInformation("Raw settings JSON: {Json}", GetDeviceClient().Settings.GetRaw()?.RootElement.GetRawText() ?? "null");
        // Fire-and-forget: the returned task is discarded, so a failed remote log write is not
        // observed here.
        _ = GetDeviceClient().Logger.InfoAsync($"Settings updated: {string.Join(", ", e.ChangedKeys)}", "ReaderManager");

        // Update and reapply settings
        var newSettings = GetSettings();
        _logger.LogInformation("Deserialized GroupTags={GroupTags}", newSettings.GroupTags);

        // Check if any settings require full reader restart (hostname, reader mode, antennas)
        var needsRestart = _isConnected && SettingsRequireReconnect(_currentSettings, newSettings);

        if (needsRestart)
        {
            _logger.LogInformation("Settings require reader reconnection");
            // Restart reader with new settings
            _ = Task.Run(async () =>
            {
                try
                {
                    // Captured before Disconnect, which clears _isReading, so reading can be
                    // resumed after the reconnect.
                    var wasReading = _isReading;
                    Disconnect();
                    // Fixed 500 ms gap between closing and reopening the connection.
                    await Task.Delay(500);
                    Connect();
                    if (wasReading)
                        Start(_readingDuration);
                    await GetDeviceClient().Logger.InfoAsync("Reader reconfigured with new settings", "ReaderManager");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to reconfigure reader after settings change");
                }
            });
        }
        else if (_isConnected)
        {
            // Just reapply settings without restart
            ApplySettings(newSettings);
        }

        _currentSettings = newSettings;
        _logger.LogInformation("Settings applied: GroupTags={GroupTags}", _currentSettings.GroupTags);
    }

    /// <summary>
    /// Returns true on the first difference among hostname, reader mode, antenna list and GPIO
    /// monitoring flag. The comparisons are exact: ReaderMode "Hybrid" against "hybrid" counts as a
    /// change. The antenna check is order-sensitive, so [1,2] against [2,1] triggers a reconnect.
    /// Changes only to TxPower, session, filter or report options do not.
    /// </summary>
    private static bool SettingsRequireReconnect(ReaderSettings old, ReaderSettings newSettings)
    {
        // These settings require full disconnect/reconnect
        if (old.Hostname != newSettings.Hostname)
            return true;
        if (old.ReaderMode != newSettings.ReaderMode)
            return true;
        if (!old.Antennas.SequenceEqual(newSettings.Antennas))
            return true;
        // The GPI handler is attached only in Connect and detached only in Disconnect, so toggling
        // monitoring needs a full reconnect to take effect.
        if (old.EnableGpioMonitoring != newSettings.EnableGpioMonitoring)
            return true;

        return false;
    }

    /// <summary>
    /// Returns true at once when already connected, without rereading settings. Otherwise it
    /// reloads settings, connects to the hostname, applies settings and hooks GPI events, and only
    /// then sets _isConnected. Only SDK exceptions turn into a false return; others, such as a
    /// missing device client, propagate.
    /// </summary>
    public bool Connect()
    {
        lock (_lock)
        {
            if (_isConnected)
            {
                return true;
            }

            try
            {
                // Refreshed on every connect, so changes that arrived while disconnected take
                // effect here.
                _currentSettings = GetSettings();

                // Mock mode - no actual hardware connection
                if (_mockMode)
                {
                    _logger.LogInformation("[MOCK] Simulating connection to RFID reader");
                    _isConnected = true;
                    _logger.LogInformation("[MOCK] Connected to simulated RFID reader");
                    // Mock mode skips the hardware connect, ApplySettings and the GPI hook
                    // entirely.
                    return true;
                }

                _logger.LogInformation(
                    "Connecting to RFID reader at {Hostname} with settings: TxPower={TxPower}dBm, Mode={Mode}, Session={Session}",
                    _currentSettings.Hostname,
                    _currentSettings.TxPowerDbm,
                    _currentSettings.ReaderMode,
                    _currentSettings.Session);

                _reader.Connect(_currentSettings.Hostname);
                // ApplySettings swallows SDK errors itself, so a rejected configuration still ends
                // in a successful connect.
                ApplySettings(_currentSettings);

                // Subscribe to GPI changed events if monitoring is enabled
                if (_currentSettings.EnableGpioMonitoring && !_gpiSubscribed)
                {
                    _reader.GpiChanged += OnReaderGpiChanged;
                    _gpiSubscribed = true;
                }

                // Set last, so an SDK exception from the hardware connect leaves the flag false.
                _isConnected = true;
                _logger.LogInformation("Connected to RFID reader at {Hostname}", _currentSettings.Hostname);
                return true;
            }
            catch (OctaneSdkException ex)
            {
                _logger.LogError(ex, "Failed to connect to RFID reader at {Hostname}", _currentSettings.Hostname);
                return false;
            }
        }
    }

    /// <summary>
    /// Builds a complete configuration from the SDK defaults on each call rather than patching the
    /// current one, so anything not set below reverts to its default on every apply. Report mode is
    /// forced to Individual. SDK errors are logged, not thrown, so neither Connect nor
    /// OnSettingsChanged sees them.
    /// </summary>
    private void ApplySettings(ReaderSettings settings)
    {
        // Skip applying settings in mock mode
        if (_mockMode)
        {
            _logger.LogDebug("[MOCK] Settings updated (hardware settings ignored in mock mode)");
            return;
        }

        try
        {
            var readerSettings = _reader.QueryDefaultSettings();

            // Report settings - apply all granular settings
            readerSettings.Report.IncludeAntennaPortNumber = settings.IncludeAntennaPort;
            readerSettings.Report.IncludeLastSeenTime = settings.IncludeLastSeenTime;
            readerSettings.Report.IncludeFirstSeenTime = settings.IncludeFirstSeenTime;
            readerSettings.Report.IncludeSeenCount = settings.IncludeSeenCount;
            readerSettings.Report.IncludePeakRssi = settings.IncludeRssi;
            readerSettings.Report.IncludePcBits = settings.IncludePcBits;
            readerSettings.Report.Mode = ReportMode.Individual;

            if (settings.IncludeTid)
            {
                // Requests 6 TID words (96 bits) from word 0 alongside each tag report.
                var tidRead = new TagReadOp { Id = 1, MemoryBank = MemoryBank.Tid, WordPointer = 0, WordCount = 6 };
                readerSettings.Report.OptimizedReadOps.Add(tidRead);
            }

            // GPI settings - enable monitoring on all GPI ports
            if (settings.EnableGpioMonitoring)
            {
                try
                {
                    // Ports 1 through 4 inclusive. One SDK exception ends the loop, so ports after
                    // a failing one keep their default state, but the rest of the configuration is
                    // still applied.
                    for (ushort port = 1; port <= 4; port++)
                    {
                        readerSettings.Gpis.GetGpi(port).IsEnabled = true;
                    }
                }
                catch (OctaneSdkException ex)
                {
                    _logger.LogWarning(ex, "Failed to configure GPI ports — reader may not support all 4 GPI ports");
                }
            }

            // Reader mode and session
            readerSettings.ReaderMode = ParseReaderMode(settings.ReaderMode);
            readerSettings.SearchMode = ParseSearchMode(settings.SearchMode);
            readerSettings.Session = (ushort)settings.Session;
            readerSettings.TagPopulationEstimate = (ushort)settings.TagPopulationEstimate;

            // Antennas
            readerSettings.Antennas.DisableAll();
            foreach (var ant in settings.Antennas)
            {
                if (ant >= 1 && ant <= 4)
                {
                    readerSettings.Antennas.GetAntenna((ushort)ant).IsEnabled = true;
                    readerSettings.Antennas.GetAntenna((ushort)ant).TxPowerInDbm = settings.TxPowerDbm;
                }
            }

            // Tag filter
            if (!string.IsNullOrEmpty(settings.FilterPattern))
            {
                var filter = readerSettings.Filters.TagFilter1;
                filter.MemoryBank = MemoryBank.Epc;
                filter.BitPointer = 32;
                filter.TagMask = settings.FilterPattern;
                filter.FilterOp = settings.FilterMode.Equals("Exclude", StringComparison.OrdinalIgnoreCase)
                    ? TagFilterOp.NotMatch : TagFilterOp.Match;
                readerSettings.Filters.Mode = TagFilterMode.OnlyFilter1;
            }
            else
            {
                readerSettings.Filters.Mode = TagFilterMode.None;
            }

            // Nothing changes on the reader until this single call sends the whole configuration.
            _reader.ApplySettings(readerSettings);
            _logger.LogDebug(
                "Applied reader settings: TxPower={TxPower}dBm, Mode={Mode}, Antennas={Antennas}",
                settings.TxPowerDbm, settings.ReaderMode, string.Join(",", settings.Antennas));
        }
        catch (OctaneSdkException ex)
        {
            _logger.LogError(ex, "Failed to apply reader settings");
        }
    }

    /// <summary>
    /// Case-insensitive, so "DenseReaderM8" and "densereaderm8" map to the same mode; a null string
    /// throws from ToLowerInvariant.
    /// </summary>
    private static ReaderMode ParseReaderMode(string mode) => mode.ToLowerInvariant() switch
    {
        "maxthroughput" => ReaderMode.MaxThroughput,
        "hybrid" => ReaderMode.Hybrid,
        "densereaderm4" => ReaderMode.DenseReaderM4,
        "densereaderm8" => ReaderMode.DenseReaderM8,
        "maxmiller" => ReaderMode.MaxMiller,
        "autosetdensereaderdeepscan" => ReaderMode.AutoSetDenseReaderDeepScan,
        _ => ReaderMode.MaxThroughput
    };

    /// <summary>
    /// Same case-insensitive lookup as ParseReaderMode, with DualTarget as the fallback.
    /// </summary>
    private static SearchMode ParseSearchMode(string mode) => mode.ToLowerInvariant() switch
    {
        "dualtarget" => SearchMode.DualTarget,
        "singletarget" => SearchMode.SingleTarget,
        "singletargetreset" => SearchMode.SingleTargetReset,
        "tagfocus" => SearchMode.TagFocus,
        "dualtargetbtoaselect" => SearchMode.DualTargetBtoASelect,
        _ => SearchMode.DualTarget
    };

    /// <summary>
    /// Starts reading tags.
    /// </summary>
    /// <param name="durationSeconds">Optional duration in seconds. If null, reads indefinitely.</param>
    /// <returns>True if started successfully.</returns>
    public bool Start(int? durationSeconds = null)
    {
        // Requires a prior successful Connect. A second call while reading returns true and leaves
        // the earlier duration and start time untouched. The mock loop is used whenever mock mode
        // or mock tags is on, even when connected to real hardware.
        lock (_lock)
        {
            if (!_isConnected)
            {
                _logger.LogWarning("Cannot start reader - not connected");
                return false;
            }

            if (_isReading)
            {
                _logger.LogDebug("Reader already reading");
                return true;
            }

            try
            {
                // The flags are set before the SDK call; the catch resets _isReading, and
                // HasDurationExpired checks that flag first, so the leftover timing values are
                // ignored.
                _isReading = true;
                _readingStartTime = DateTime.UtcNow;
                _readingDuration = durationSeconds;

                // Mock mode - generate fake tag reads
                if (_mockMode || _mockTags)
                {
                    _logger.LogInformation("[MOCK] Starting mock tag generation (interval: {Interval}ms, tags: {Count})",
                        _mockIntervalMs, _mockEpcs.Count);
                    StartMockTagGeneration();
                }
                else
                {
                    // Subscribe to tag events
                    _reader.TagsReported += OnTagsReported;

                    // Start reading
                    _reader.Start();
                }

                _logger.LogInformation("RFID reader started (duration: {Duration})",
                    durationSeconds?.ToString() ?? "indefinite");
                return true;
            }
            catch (OctaneSdkException ex)
            {
                _logger.LogError(ex, "Failed to start RFID reader");
                _isReading = false;
                return false;
            }
        }
    }

    /// <summary>
    /// Starts a background loop that raises one TagRead per mock EPC, each with a random antenna 1
    /// to 4 and an RSSI of -70 to -31 dBm, then waits _mockIntervalMs. Example: 5 EPCs and 500 ms
    /// give bursts of 5 reads about twice a second, plus the time the handlers take. TagRead
    /// handlers therefore run on a thread-pool thread, not the caller's.
    /// </summary>
    private void StartMockTagGeneration()
    {
        _mockCts = new CancellationTokenSource();
        var token = _mockCts.Token;

        _mockTask = Task.Run(async () =>
        {
            _logger.LogDebug("[MOCK] Mock tag generation task started");

            while (!token.IsCancellationRequested)
            {
                try
                {
                    foreach (var epc in _mockEpcs)
                    {
                        // Checked for each EPC, so a cancel can end a pass midway and not only
                        // between passes.
                        if (token.IsCancellationRequested)
                            break;

                        var antenna = _random.Next(1, 5);  // 1-4
                        var rssi = _random.Next(-70, -30); // -70 to -31 dBm

                        RaiseTagRead(epc, antenna, rssi);
                    }

                    // Passing the token makes a cancel end the delay at once with
                    // TaskCanceledException, which leaves the loop below.
                    await Task.Delay(_mockIntervalMs, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[MOCK] Error in mock tag generation");
                }
            }

            _logger.LogDebug("[MOCK] Mock tag generation task stopped");
        }, token);
    }

    /// <summary>
    /// Cancels, then waits up to 2 s for the loop before disposing. Wait returns false on timeout
    /// without throwing, and the method carries on either way; with no active loop it does nothing.
    /// </summary>
    private void StopMockTagGeneration()
    {
        if (_mockCts != null)
        {
            _mockCts.Cancel();
            try
            {
                // The loop ends normally on cancellation because it catches TaskCanceledException
                // itself, so this catch mainly covers a cancel that lands before the task body
                // starts.
                _mockTask?.Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException)
            {
                // Expected when cancelling
            }
            _mockCts.Dispose();
            _mockCts = null;
            _mockTask = null;
        }
    }

    /// <summary>
    /// Runs on the SDK's report thread and turns each reported tag into one TagRead; TID is null
    /// when absent, and PC bits are null unless the reader reported them. The int cast truncates
    /// peak RSSI toward zero, so -55.7 dBm becomes -55.
    /// </summary>
    private void OnTagsReported(ImpinjReader reader, TagReport report)
    {
        foreach (var tag in report.Tags)
        {
            var tid = tag.Tid?.ToHexString();
            var pcBits = tag.IsPcBitsPresent ? tag.PcBits.ToString() : null;
            RaiseTagRead(tag.Epc.ToHexString(), tag.AntennaPortNumber, (int)tag.PeakRssiInDbm, tid, pcBits);
        }
    }

    /// <summary>
    /// Checks if the reading duration has expired.
    /// </summary>
    public bool HasDurationExpired()
    {
        // Only reports; nothing in this class stops reading when the time is up. It returns false
        // when not reading or when Start had no duration. Example: after Start(30), it returns
        // false at 29.9 s and true from 30 s on.
        lock (_lock)
        {
            if (!_isReading || !_readingDuration.HasValue || !_readingStartTime.HasValue)
                return false;

            var elapsed = (DateTime.UtcNow - _readingStartTime.Value).TotalSeconds;
            return elapsed >= _readingDuration.Value;
        }
    }

    /// <summary>
    /// Stops reading tags.
    /// </summary>
    public void Stop()
    {
        // Takes the same route Start chose, either cancelling the mock loop or stopping the
        // hardware and unhooking the tag handler. An SDK error still clears _isReading so a later
        // Start can run.
        lock (_lock)
        {
            if (!_isReading)
            {
                return;
            }

            try
            {
                if (_mockMode || _mockTags)
                {
                    StopMockTagGeneration();
                    _logger.LogInformation("[MOCK] Mock tag generation stopped");
                }
                else
                {
                    _reader.Stop();
                    _reader.TagsReported -= OnTagsReported;
                }
                _isReading = false;
                _readingStartTime = null;
                _readingDuration = null;
                _logger.LogInformation("RFID reader stopped");
            }
            catch (OctaneSdkException ex)
            {
                _logger.LogError(ex, "Error stopping RFID reader");
                _isReading = false;
            }
        }
    }

    /// <summary>
    /// Raises the TagRead event (used by both real and mock mode).
    /// </summary>
    internal void RaiseTagRead(string epc, int antenna, int rssi, string? tid = null, string? pcBits = null)
    {
        // Invokes handlers synchronously on the calling thread: the SDK report thread for hardware
        // reads, or the mock task otherwise. A handler that blocks delays the reads after it.
        // Timestamp is the time of raising, not a time reported by the reader.
        TagRead?.Invoke(this, new TagReadEventArgs
        {
            Epc = epc,
            Antenna = antenna,
            Rssi = rssi,
            Timestamp = DateTime.UtcNow,
            Tid = tid,
            PcBits = pcBits
        });
    }

    /// <summary>
    /// Disconnects from the reader.
    /// </summary>
    public void Disconnect()
    {
        // Stops any active reading first, with the same mock-or-hardware split as Stop, then
        // unhooks GPI and closes the hardware connection. Unlike Stop, it keeps the reading start
        // time and duration, which the reconnect path reads back afterwards. On an SDK error it
        // still marks the instance disconnected, so a later Connect tries again.
        lock (_lock)
        {
            if (!_isConnected)
            {
                return;
            }

            try
            {
                if (_isReading)
                {
                    if (_mockMode || _mockTags)
                    {
                        StopMockTagGeneration();
                    }
                    else
                    {
                        _reader.Stop();
                        _reader.TagsReported -= OnTagsReported;
                    }
                    _isReading = false;
                }

                // With mock tags on but mock mode off, this branch still runs, so the physical
                // connection is closed.
                if (!_mockMode)
                {
                    if (_gpiSubscribed)
                    {
                        _reader.GpiChanged -= OnReaderGpiChanged;
                        _gpiSubscribed = false;
                    }
                    _reader.Disconnect();
                }
                _isConnected = false;
                _logger.LogInformation("{Mode}Disconnected from RFID reader", _mockMode ? "[MOCK] " : "");
            }
            catch (OctaneSdkException ex)
            {
                _logger.LogError(ex, "Error disconnecting from RFID reader");
                _isConnected = false;
            }
        }
    }

    /// <summary>
    /// Temporarily starts the reader for tag operations if not already reading.
    /// Returns true if we started the reader with RF on.
    /// </summary>
    private bool EnsureReaderRunning()
    {
        // Does not touch _isReading or _lock, so IsReading stays false during the operation. The
        // tag handler is attached as well, so tags seen meanwhile also raise TagRead. It returns
        // false both when reading is already active and when the start fails, so callers stop only
        // what was started here.
        if (_isReading)
            return false; // Already reading, no change

        try
        {
            _reader.TagsReported += OnTagsReported;
            _reader.Start();
            _logger.LogDebug("Temporarily started reader for tag operation");
            return true;
        }
        catch (OctaneSdkException ex)
        {
            _logger.LogError(ex, "Failed to temporarily start reader for tag operation");
            return false;
        }
    }

    /// <summary>
    /// Stops the reader if it was temporarily started for a tag operation.
    /// </summary>
    private void StopTemporaryReader()
    {
        // Errors are logged only, so the memory operation's own result is returned either way.
        try
        {
            _reader.Stop();
            _reader.TagsReported -= OnTagsReported;
            _logger.LogDebug("Stopped temporarily started reader after tag operation");
        }
        catch (OctaneSdkException ex)
        {
            _logger.LogError(ex, "Failed to stop temporarily started reader");
            // Don't fail the operation, just log
        }
    }

    /// <summary>
    /// Handles GPI changed events from the reader.
    /// </summary>
    private void OnReaderGpiChanged(ImpinjReader reader, GpiEvent e)
    {
        // Events are dropped whenever the current settings have monitoring off.
        if (!_currentSettings.EnableGpioMonitoring)
            return;

        GpiChanged?.Invoke(this, new GpiChangedEventArgs
        {
            Port = e.PortNumber,
            State = e.State,
            Timestamp = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Sets a GPO output port state.
    /// </summary>
    /// <param name="port">GPO port number (1-4)</param>
    /// <param name="state">True for HIGH, False for LOW</param>
    /// <returns>True if successful</returns>
    public bool SetGpo(int port, bool state)
    {
        // Checks run in order: connection, port range 1 to 4, then mock mode, which only logs.
        // Runs without _lock. Example: port 5 returns false before any hardware call. With mock
        // tags only, the real port is set.
        if (!_isConnected)
        {
            _logger.LogWarning("Cannot set GPO - reader not connected");
            return false;
        }

        if (port < 1 || port > 4)
        {
            _logger.LogWarning("Invalid GPO port {Port}, must be 1-4", port);
            return false;
        }

        if (_mockMode)
        {
            _logger.LogInformation("[MOCK] Set GPO port {Port} to {State}", port, state ? "HIGH" : "LOW");
            return true;
        }

        try
        {
            _reader.SetGpo((ushort)port, state);
            _logger.LogInformation("Set GPO port {Port} to {State}", port, state ? "HIGH" : "LOW");
            return true;
        }
        catch (OctaneSdkException ex)
        {
            _logger.LogError(ex, "Failed to set GPO port {Port}", port);
            return false;
        }
    }

    /// <summary>
    /// Encodes an EPC to a tag.
    /// </summary>
    /// <param name="newEpc">The new EPC to write (hex string)</param>
    /// <param name="oldEpc">Optional existing EPC of the tag to target</param>
    /// <param name="accessPassword">Optional access password (hex string)</param>
    /// <returns>Result indicating success or failure with optional error message</returns>
    public async Task<(bool Success, string? ErrorMessage)> EncodeTagAsync(
        string newEpc,
        string? oldEpc,
        string? accessPassword)
    {
        // Attaches the completion handler and turns on RF before queuing the op sequence, so an
        // early result is not missed, then waits up to 5 s. The first write result in any reported
        // batch completes the task. In every path, including timeout, finally detaches the handler
        // and stops any RF turned on here.
        if (!_isConnected)
        {
            return (false, "Reader not connected");
        }

        if (_mockMode)
        {
            _logger.LogInformation("[MOCK] Encoding tag with new EPC: {NewEpc} (old: {OldEpc})", newEpc, oldEpc ?? "any");
            await Task.Delay(200);
            return (true, null);
        }

        try
        {
            // State for awaiting the operation result
            var tcs = new TaskCompletionSource<(bool Success, string? ErrorMessage)>();

            // Runs on the SDK thread; TrySetResult lets a second report arrive after completion
            // without throwing.
            void OnOpComplete(ImpinjReader reader, TagOpReport report)
            {
                foreach (var result in report.Results)
                {
                    if (result is TagWriteOpResult writeResult)
                    {
                        if (writeResult.Result == WriteResultStatus.Success)
                        {
                            tcs.TrySetResult((true, null));
                        }
                        else
                        {
                            tcs.TrySetResult((false, $"Write failed: {writeResult.Result}"));
                        }
                        return;
                    }
                }
            }

            _reader.TagOpComplete += OnOpComplete;

            // If not already reading, start the reader temporarily with RF on
            var startedTemporarily = EnsureReaderRunning();

            try
            {
                var opSequence = new TagOpSequence();

                // Target a specific tag by existing EPC (if provided)
                if (!string.IsNullOrEmpty(oldEpc))
                {
                    opSequence.TargetTag.MemoryBank = MemoryBank.Epc;
                    opSequence.TargetTag.BitPointer = 32;  // EPC data starts at bit 32 (after CRC + PC)
                    opSequence.TargetTag.Data = oldEpc;
                }

                // Write the new EPC
                var writeOp = new TagWriteOp
                {
                    Id = 100,
                    MemoryBank = MemoryBank.Epc,
                    WordPointer = 2,  // Word 2 is where EPC data starts in the EPC bank
                    Data = TagData.FromHexString(newEpc)
                };

                if (!string.IsNullOrEmpty(accessPassword))
                {
                    writeOp.AccessPassword = TagData.FromHexString(accessPassword);
                }

                opSequence.Ops.Add(writeOp);
                // Queued only after the handler is attached and RF is running, so its completion
                // report has a listener.
                _reader.AddOpSequence(opSequence);

                // Wait for the operation to complete with timeout
                var timeoutTask = Task.Delay(5000);
                var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

                // A result arriving after the timeout is not seen, because finally detaches the
                // handler.
                if (completedTask != tcs.Task)
                {
                    return (false, "Tag write operation timed out");
                }

                return await tcs.Task;
            }
            finally
            {
                _reader.TagOpComplete -= OnOpComplete;

                // Stop reader if we started it temporarily
                if (startedTemporarily)
                {
                    StopTemporaryReader();
                }
            }
        }
        catch (OctaneSdkException ex)
        {
            _logger.LogError(ex, "Failed to encode tag");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Reads tag memory from a specific tag.
    /// </summary>
    /// <param name="epc">The EPC of the tag to target</param>
    /// <param name="memoryBank">The memory bank to read (e.g. "user", "epc", "tid")</param>
    /// <param name="wordPointer">Word offset to start reading from</param>
    /// <param name="wordCount">Number of 16-bit words to read</param>
    /// <param name="accessPassword">Optional access password (hex string)</param>
    /// <returns>Tuple with success flag, data (hex string), and optional error message</returns>
    public async Task<(bool Success, string? Data, string? ErrorMessage)> ReadTagMemoryAsync(
        string epc,
        string memoryBank,
        int wordPointer,
        int wordCount,
        string? accessPassword)
    {
        // Uses the same attach, queue and wait steps as EncodeTagAsync, but always targets the tag
        // by EPC, and the first read result completes the task with its data as hex. Mock mode
        // returns "ABCD" repeated wordCount times: 3 words give "ABCDABCDABCD", four hex digits
        // per 16-bit word. Mock mode returns before the bank name is checked.
        if (!_isConnected)
        {
            return (false, null, "Reader not connected");
        }

        if (_mockMode)
        {
            _logger.LogInformation("[MOCK] Reading {Bank} memory from tag {Epc} (offset={Offset}, count={Count})",
                memoryBank, epc, wordPointer, wordCount);
            await Task.Delay(200);
            // Return mock hex data
            var mockData = string.Concat(Enumerable.Repeat("ABCD", wordCount));
            return (true, mockData, null);
        }

        try
        {
            var tcs = new TaskCompletionSource<(bool Success, string? Data, string? ErrorMessage)>();

            void OnOpComplete(ImpinjReader reader, TagOpReport report)
            {
                foreach (var result in report.Results)
                {
                    if (result is TagReadOpResult readResult)
                    {
                        if (readResult.Result == ReadResultStatus.Success)
                        {
                            tcs.TrySetResult((true, readResult.Data.ToHexString(), null));
                        }
                        else
                        {
                            tcs.TrySetResult((false, null, $"Read failed: {readResult.Result}"));
                        }
                        return;
                    }
                }
            }

            _reader.TagOpComplete += OnOpComplete;

            var startedTemporarily = EnsureReaderRunning();

            try
            {
                var opSequence = new TagOpSequence();

                // Target specific tag by EPC
                opSequence.TargetTag.MemoryBank = MemoryBank.Epc;
                opSequence.TargetTag.BitPointer = 32;
                opSequence.TargetTag.Data = epc;

                var readOp = new TagReadOp
                {
                    Id = 200,
                    MemoryBank = ParseMemoryBank(memoryBank),
                    WordPointer = (ushort)wordPointer,
                    WordCount = (ushort)wordCount
                };

                if (!string.IsNullOrEmpty(accessPassword))
                {
                    readOp.AccessPassword = TagData.FromHexString(accessPassword);
                }

                opSequence.Ops.Add(readOp);
                _reader.AddOpSequence(opSequence);

                var timeoutTask = Task.Delay(5000);
                var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

                if (completedTask != tcs.Task)
                {
                    return (false, null, "Tag read operation timed out");
                }

                return await tcs.Task;
            }
            finally
            {
                _reader.TagOpComplete -= OnOpComplete;

                if (startedTemporarily)
                {
                    StopTemporaryReader();
                }
            }
        }
        catch (OctaneSdkException ex)
        {
            _logger.LogError(ex, "Failed to read tag memory");
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Writes tag memory to a specific tag.
    /// </summary>
    /// <param name="epc">The EPC of the tag to target</param>
    /// <param name="memoryBank">The memory bank to write (e.g. "user", "epc")</param>
    /// <param name="wordPointer">Word offset to start writing at</param>
    /// <param name="data">Hex string of data to write</param>
    /// <param name="accessPassword">Optional access password (hex string)</param>
    /// <returns>Result indicating success or failure</returns>
    public async Task<(bool Success, string? ErrorMessage)> WriteTagMemoryAsync(
        string epc,
        string memoryBank,
        int wordPointer,
        string data,
        string? accessPassword)
    {
        // Mirrors ReadTagMemoryAsync with a write op. Unlike EncodeTagAsync, a target EPC is
        // always applied, and the caller chooses the bank and word offset. Mock mode logs and
        // reports success without checking the bank name.
        if (!_isConnected)
        {
            return (false, "Reader not connected");
        }

        if (_mockMode)
        {
            _logger.LogInformation("[MOCK] Writing {Bank} memory on tag {Epc} (offset={Offset}, data={Data})",
                memoryBank, epc, wordPointer, data);
            await Task.Delay(200);
            return (true, null);
        }

        try
        {
            var tcs = new TaskCompletionSource<(bool Success, string? ErrorMessage)>();

            void OnOpComplete(ImpinjReader reader, TagOpReport report)
            {
                foreach (var result in report.Results)
                {
                    if (result is TagWriteOpResult writeResult)
                    {
                        if (writeResult.Result == WriteResultStatus.Success)
                        {
                            tcs.TrySetResult((true, null));
                        }
                        else
                        {
                            tcs.TrySetResult((false, $"Write failed: {writeResult.Result}"));
                        }
                        return;
                    }
                }
            }

            _reader.TagOpComplete += OnOpComplete;

            var startedTemporarily = EnsureReaderRunning();

            try
            {
                var opSequence = new TagOpSequence();

                // Target specific tag by EPC
                opSequence.TargetTag.MemoryBank = MemoryBank.Epc;
                opSequence.TargetTag.BitPointer = 32;
                opSequence.TargetTag.Data = epc;

                var writeOp = new TagWriteOp
                {
                    Id = 300,
                    MemoryBank = ParseMemoryBank(memoryBank),
                    WordPointer = (ushort)wordPointer,
                    Data = TagData.FromHexString(data)
                };

                if (!string.IsNullOrEmpty(accessPassword))
                {
                    writeOp.AccessPassword = TagData.FromHexString(accessPassword);
                }

                opSequence.Ops.Add(writeOp);
                _reader.AddOpSequence(opSequence);

                var timeoutTask = Task.Delay(5000);
                var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

                if (completedTask != tcs.Task)
                {
                    return (false, "Tag write operation timed out");
                }

                return await tcs.Task;
            }
            finally
            {
                _reader.TagOpComplete -= OnOpComplete;

                if (startedTemporarily)
                {
                    StopTemporaryReader();
                }
            }
        }
        catch (OctaneSdkException ex)
        {
            _logger.LogError(ex, "Failed to write tag memory");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Case-insensitive, so "User" and "USER" both map to User; any other name throws
    /// ArgumentException.
    /// </summary>
    private static MemoryBank ParseMemoryBank(string bank)
    {
        return bank.ToLowerInvariant() switch
        {
            "epc" => MemoryBank.Epc,
            "tid" => MemoryBank.Tid,
            "user" => MemoryBank.User,
            "reserved" => MemoryBank.Reserved,
            _ => throw new ArgumentException($"Unknown memory bank: {bank}")
        };
    }

    /// <summary>
    /// Unhooks the settings handler first so no new settings change reaches this instance during
    /// teardown, then disconnects. A second call returns early.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        if (_deviceClient != null)
        {
            _deviceClient.Settings.SettingsChanged -= OnSettingsChanged;
        }

        Disconnect();
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
