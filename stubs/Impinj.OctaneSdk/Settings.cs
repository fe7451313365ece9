// Stand-in for the Impinj Octane SDK and the R700 reader (a device is not rebuilt; this lets the program run without one).
namespace Impinj.OctaneSdk;

/// <summary>How tag reports are grouped.</summary>
public enum ReportMode { Individual }

/// <summary>Gen2 memory banks.</summary>
public enum MemoryBank { Reserved, Epc, Tid, User }

/// <summary>RF modes.</summary>
public enum ReaderMode { MaxThroughput, Hybrid, DenseReaderM4, DenseReaderM8, MaxMiller, AutoSetDenseReaderDeepScan }

/// <summary>Gen2 search modes.</summary>
public enum SearchMode { DualTarget, SingleTarget, SingleTargetReset, TagFocus, DualTargetBtoASelect }

/// <summary>Keep the tags that match the filter, or those that don't.</summary>
public enum TagFilterOp { Match, NotMatch }

/// <summary>Which tag filters apply.</summary>
public enum TagFilterMode { None, OnlyFilter1 }

/// <summary>Reader configuration; defaults: antennas 1-4 on, GPIs 1-4 off, no filter.</summary>
public class Settings
{
    internal Settings() { }

    public ReportConfig Report { get; } = new();
    public GpiConfigGroup Gpis { get; } = new();
    public ReaderMode ReaderMode { get; set; }
    public SearchMode SearchMode { get; set; }
    public ushort Session { get; set; }
    public ushort TagPopulationEstimate { get; set; }
    public AntennaConfigGroup Antennas { get; } = new();
    public FilterSettings Filters { get; } = new();
}

/// <summary>What tag reports contain.</summary>
public class ReportConfig
{
    public bool IncludeAntennaPortNumber { get; set; }
    public bool IncludeLastSeenTime { get; set; }
    public bool IncludeFirstSeenTime { get; set; }
    public bool IncludeSeenCount { get; set; }
    public bool IncludePeakRssi { get; set; }
    public bool IncludePcBits { get; set; }
    public ReportMode Mode { get; set; }
    public List<TagReadOp> OptimizedReadOps { get; } = [];
}

/// <summary>One GPI port.</summary>
public class GpiConfig
{
    public bool IsEnabled { get; set; }
}

/// <summary>GPI ports 1-4.</summary>
public class GpiConfigGroup
{
    private readonly GpiConfig[] _gpis = [new(), new(), new(), new()];

    public GpiConfig GetGpi(ushort port) => _gpis[ImpinjReader.CheckPort(port) - 1];
}

/// <summary>One antenna port.</summary>
public class AntennaConfig
{
    public bool IsEnabled { get; set; } = true;
    public double TxPowerInDbm { get; set; } = 30;
}

/// <summary>Antenna ports 1-4.</summary>
public class AntennaConfigGroup
{
    private readonly AntennaConfig[] _antennas = [new(), new(), new(), new()];

    public void DisableAll()
    {
        foreach (var antenna in _antennas)
            antenna.IsEnabled = false;
    }

    public AntennaConfig GetAntenna(ushort port) => _antennas[ImpinjReader.CheckPort(port) - 1];
}

/// <summary>A select filter on tag memory.</summary>
public class TagFilter
{
    public MemoryBank MemoryBank { get; set; }
    public ushort BitPointer { get; set; }
    public string TagMask { get; set; } = "";
    public TagFilterOp FilterOp { get; set; }
}

/// <summary>Tag filters and which apply.</summary>
public class FilterSettings
{
    public TagFilter TagFilter1 { get; } = new();
    public TagFilterMode Mode { get; set; }
}
