// Stand-in for the Impinj Octane SDK and the R700 reader (a device is not rebuilt; this lets the program run without one).
using System.Net;
using System.Text.Json;

namespace Impinj.OctaneSdk;

/// <summary>Handles the tags seen in one round.</summary>
public delegate void TagsReportedHandler(ImpinjReader reader, TagReport report);

/// <summary>Handles a GPI change.</summary>
public delegate void GpiChangedHandler(ImpinjReader reader, GpiEvent e);

/// <summary>Handles the results of an op sequence.</summary>
public delegate void TagOpCompleteHandler(ImpinjReader reader, TagOpReport report);

/// <summary>
/// A simulated reader on loopback. Its field holds the tags of the JSON file named by OCTANE_STUB_TAGS
/// ([{"epc": "hex", "tid": "hex", "user": "hex"}]); their memory lasts as long as this object.
/// </summary>
public class ImpinjReader
{
    // What the reader uses of the applied settings. Mask is null when no filter applies.
    private sealed record Applied(ushort[] Antennas, bool[] Gpis, string? Mask, bool Match, bool PcBits, TagReadOp? Tid);

    private static readonly ushort[] Ports = [1, 2, 3, 4];
    private readonly object _lock = new();
    private readonly List<ushort[][]> _field = []; // each tag: its banks, indexed by MemoryBank
    private readonly List<TagOpSequence> _pending = [];
    private readonly bool[] _gpos = new bool[4];
    private Applied _applied;
    private bool _connected;
    private CancellationTokenSource? _loopCts;

    public event TagsReportedHandler? TagsReported;
    public event GpiChangedHandler? GpiChanged;
    public event TagOpCompleteHandler? TagOpComplete;

    public ImpinjReader()
    {
        _applied = Snapshot(new Settings());
        var path = Environment.GetEnvironmentVariable("OCTANE_STUB_TAGS");
        if (string.IsNullOrEmpty(path))
            return;
        foreach (var spec in JsonSerializer.Deserialize<List<Dictionary<string, string?>>>(File.ReadAllText(path)) ?? [])
        {
            ushort[] Bank(string key) => spec.GetValueOrDefault(key) is { } hex ? TagData.FromHexString(hex).Words : [];
            ushort[] epc = Bank("epc"), epcBank = [0, (ushort)(epc.Length << 11), .. epc];
            UpdateCrc(epcBank);
            _field.Add([new ushort[4], epcBank, Bank("tid"), Bank("user")]);
        }
    }

    public void Connect(string hostname)
    {
        IPAddress[] addresses;
        try { addresses = Dns.GetHostAddresses(hostname); }
        catch (Exception ex) { throw new OctaneSdkException($"Cannot resolve '{hostname}': {ex.Message}"); }
        // Unlike the Octane SDK, which opens a connection to the reader at this host, this stub
        // opens no connection and only accepts a name that resolves to a loopback address.
        if (!addresses.Any(IPAddress.IsLoopback))
            throw new OctaneSdkException($"No reader at '{hostname}' (only loopback is simulated)");
        lock (_lock) _connected = true;
    }

    public void Disconnect()
    {
        lock (_lock) { Stop(); _pending.Clear(); _connected = false; }
    }

    public Settings QueryDefaultSettings()
    {
        // The Octane SDK asks the connected reader for its default settings; this stub returns a
        // locally built new Settings().
        lock (_lock) RequireConnected();
        return new Settings();
    }

    public void ApplySettings(Settings settings)
    {
        var applied = Snapshot(settings);
        lock (_lock) { RequireConnected(); _applied = applied; }
    }

    public void Start()
    {
        lock (_lock)
        {
            RequireConnected();
            if (_loopCts != null)
                return;
            _loopCts = new CancellationTokenSource();
            var token = _loopCts.Token;
            _ = Task.Run(() => RunAsync(token));
        }
    }

    /// <summary>Cancels the loop without waiting for it: a handler on the loop's thread may call this.</summary>
    public void Stop()
    {
        lock (_lock) { _loopCts?.Cancel(); _loopCts = null; }
    }

    /// <summary>Each GPO is wired to the GPI of the same number.</summary>
    public void SetGpo(ushort port, bool state)
    {
        bool changed;
        lock (_lock)
        {
            RequireConnected();
            changed = _gpos[CheckPort(port) - 1] != state && _applied.Gpis[port - 1];
            _gpos[port - 1] = state;
        }
        if (changed)
            GpiChanged?.Invoke(this, new GpiEvent(port, state));
    }

    public void AddOpSequence(TagOpSequence sequence)
    {
        lock (_lock) { RequireConnected(); _pending.Add(sequence); }
    }

    internal static ushort CheckPort(ushort port) =>
        port is >= 1 and <= 4 ? port : throw new OctaneSdkException($"Port {port} is not in 1..4");

    private void RequireConnected()
    {
        if (!_connected)
            throw new OctaneSdkException("Not connected to a reader");
    }

    private static Applied Snapshot(Settings s)
    {
        var tid = s.Report.OptimizedReadOps.FirstOrDefault(op => op.MemoryBank == MemoryBank.Tid);
        // Only TagFilterMode.OnlyFilter1 is honored: any other filter mode leaves Mask null and
        // applies no filter, unlike the SDK.
        return new Applied([.. Ports.Where(p => s.Antennas.GetAntenna(p).IsEnabled)], [.. Ports.Select(p => s.Gpis.GetGpi(p).IsEnabled)],
            s.Filters.Mode == TagFilterMode.OnlyFilter1 ? s.Filters.TagFilter1.TagMask : null,
            s.Filters.TagFilter1.FilterOp == TagFilterOp.Match, s.Report.IncludePcBits,
            tid == null ? null : new TagReadOp { WordPointer = tid.WordPointer, WordCount = tid.WordCount });
    }

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var (report, opReports) = RunRound(token);
            try
            {
                if (report.Tags.Count > 0 && !token.IsCancellationRequested)
                    TagsReported?.Invoke(this, report);
                foreach (var opReport in opReports.TakeWhile(_ => !token.IsCancellationRequested))
                    TagOpComplete?.Invoke(this, opReport);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Octane stand-in: a handler failed: {ex}");
            }
            await Task.Delay(250, token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
    }

    // One inventory round: the tags seen, and the pending op sequences whose tag is among them.
    private (TagReport, List<TagOpReport>) RunRound(CancellationToken token)
    {
        var report = new TagReport([]);
        var opReports = new List<TagOpReport>();
        lock (_lock)
        {
            var a = _applied;
            if (token.IsCancellationRequested || a.Antennas.Length == 0)
                return (report, opReports);
            var seen = _field.Where(t => a.Mask == null
                || Epc(t).ToHexString().StartsWith(a.Mask, StringComparison.OrdinalIgnoreCase) == a.Match).ToList();
            foreach (var t in seen)
            {
                var tid = a.Tid == null ? null : Read(t[2], a.Tid.WordPointer, a.Tid.WordCount);
                // The RSSI is a random value between -40 and -70 dBm, not a measurement.
                report.Tags.AddRange(a.Antennas.Select(port => new Tag(Epc(t), tid, a.PcBits, a.PcBits ? t[1][1] : (ushort)0,
                    port, Math.Round(-40 - 30 * Random.Shared.NextDouble(), 1))));
            }
            foreach (var sequence in _pending.ToList())
            {
                // The target is matched only by its whole EPC in hex, ignoring
                // TargetTag.MemoryBank and BitPointer, and an empty Data takes the first tag seen.
                var target = seen.FirstOrDefault(t => string.IsNullOrEmpty(sequence.TargetTag.Data)
                    || Epc(t).ToHexString().Equals(sequence.TargetTag.Data, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                    continue;
                _pending.Remove(sequence);
                opReports.Add(new TagOpReport([.. sequence.Ops.Select(op => Execute(target, op))]));
            }
        }
        return (report, opReports);
    }

    private static TagOpResult Execute(ushort[][] tag, TagOp op)
    {
        var bank = tag[(int)op.MemoryBank];
        if (op is TagReadOp read)
        {
            var words = Read(bank, read.WordPointer, read.WordCount);
            return new TagReadOpResult(words == null ? ReadResultStatus.TagMemoryOverrunError : ReadResultStatus.Success, words ?? new([]));
        }
        // AccessPassword is never checked here, whereas the SDK passes it to the tag for access.
        var data = ((TagWriteOp)op).Data.Words;
        if (op.MemoryBank == MemoryBank.Tid)
            return new TagWriteOpResult(WriteResultStatus.TagMemoryLockedError);
        if (op.WordPointer + data.Length > bank.Length)
            return new TagWriteOpResult(WriteResultStatus.TagMemoryOverrunError);
        data.CopyTo(bank, op.WordPointer);
        if (op.MemoryBank == MemoryBank.Epc)
            UpdateCrc(bank);
        return new TagWriteOpResult(WriteResultStatus.Success);
    }

    private static TagData? Read(ushort[] bank, int pointer, int count) =>
        pointer + count > bank.Length ? null : new TagData(bank[pointer..(pointer + count)]);

    // EPC bank: CRC word, PC word (top 5 bits: EPC length in words), EPC words.
    private static TagData Epc(ushort[][] tag) => new(tag[1][2..EpcEnd(tag[1])]);

    private static int EpcEnd(ushort[] epcBank) => Math.Min(epcBank.Length, 2 + (epcBank[1] >> 11));

    // Gen2 CRC-16 (CCITT polynomial, preset 0xFFFF, inverted) over PC + EPC.
    private static void UpdateCrc(ushort[] epcBank)
    {
        var crc = 0xFFFF;
        foreach (var word in epcBank[1..EpcEnd(epcBank)])
            for (var bit = 15; bit >= 0; bit--)
                crc = ((crc << 1) & 0xFFFF) ^ ((((crc >> 15) ^ (word >> bit)) & 1) * 0x1021);
        epcBank[0] = (ushort)~crc;
    }
}
