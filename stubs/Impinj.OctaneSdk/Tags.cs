// Stand-in for the Impinj Octane SDK and the R700 reader (a device is not rebuilt; this lets the program run without one).
namespace Impinj.OctaneSdk;

/// <summary>Error reported by the reader or the SDK.</summary>
public class OctaneSdkException(string message) : Exception(message);

/// <summary>Tag memory as 16-bit words, written and shown as hex.</summary>
public sealed class TagData
{
    internal TagData(ushort[] words) => Words = words;

    internal ushort[] Words { get; }

    public static TagData FromHexString(string hex)
    {
        if (hex.Length % 4 != 0 || !hex.All(Uri.IsHexDigit))
            throw new OctaneSdkException($"Not whole 16-bit words of hex: '{hex}'");
        var bytes = Convert.FromHexString(hex);
        return new TagData([.. Enumerable.Range(0, bytes.Length / 2).Select(i => (ushort)(bytes[2 * i] << 8 | bytes[2 * i + 1]))]);
    }

    public string ToHexString() => string.Concat(Words.Select(w => w.ToString("X4")));
}

/// <summary>One sighting of a tag on one antenna.</summary>
public record Tag(TagData Epc, TagData? Tid, bool IsPcBitsPresent, ushort PcBits, ushort AntennaPortNumber, double PeakRssiInDbm);

/// <summary>The tags seen in one round.</summary>
public record TagReport(List<Tag> Tags);

/// <summary>The new state of a GPI port.</summary>
public record GpiEvent(ushort PortNumber, bool State);

/// <summary>An operation on tag memory.</summary>
public abstract class TagOp
{
    public ushort Id { get; set; }
    public MemoryBank MemoryBank { get; set; }
    public ushort WordPointer { get; set; }
    public TagData? AccessPassword { get; set; }
}

/// <summary>Reads WordCount words at WordPointer.</summary>
public class TagReadOp : TagOp
{
    public ushort WordCount { get; set; }
}

/// <summary>Writes Data at WordPointer.</summary>
public class TagWriteOp : TagOp
{
    public TagData Data { get; set; } = new([]);
}

/// <summary>The tag an op sequence is aimed at: the EPC (hex) in Data.</summary>
public class TargetTag
{
    public MemoryBank MemoryBank { get; set; }
    public ushort BitPointer { get; set; }
    public string? Data { get; set; }
}

/// <summary>Ops run once on one tag.</summary>
public class TagOpSequence
{
    public TargetTag TargetTag { get; } = new();
    public List<TagOp> Ops { get; } = [];
}

/// <summary>Outcome of a read op.</summary>
public enum ReadResultStatus { Success, TagMemoryOverrunError }

/// <summary>Outcome of a write op.</summary>
public enum WriteResultStatus { Success, TagMemoryOverrunError, TagMemoryLockedError }

/// <summary>Result of one op.</summary>
public abstract record TagOpResult;

/// <summary>Result of a read op.</summary>
public record TagReadOpResult(ReadResultStatus Result, TagData Data) : TagOpResult;

/// <summary>Result of a write op.</summary>
public record TagWriteOpResult(WriteResultStatus Result) : TagOpResult;

/// <summary>The results of one op sequence.</summary>
public record TagOpReport(List<TagOpResult> Results);
