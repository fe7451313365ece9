namespace R700Edge.Models;

/// <summary>
/// Reader settings given by the platform through the device settings.
/// </summary>
public class ReaderSettings
{
    /// <summary>Reader host name; empty falls back to Reader:Hostname.</summary>
    public string Hostname { get; set; } = string.Empty;
    public double TxPowerDbm { get; set; } = 30;
    public string ReaderMode { get; set; } = "AutoSetDenseReaderDeepScan";
    public string SearchMode { get; set; } = "DualTarget";
    public int Session { get; set; } = 2;
    public int TagPopulationEstimate { get; set; } = 32;
    public List<int> Antennas { get; set; } = [1];
    public bool IncludeAntennaPort { get; set; } = true;
    public bool IncludeLastSeenTime { get; set; } = true;
    public bool IncludeFirstSeenTime { get; set; }
    public bool IncludeSeenCount { get; set; }
    public bool IncludeRssi { get; set; } = true;
    public bool IncludePcBits { get; set; }
    public bool IncludeTid { get; set; }
    public bool EnableGpioMonitoring { get; set; }
    /// <summary>EPC prefix (hex) that TagFilter1 matches; empty means no filter.</summary>
    public string FilterPattern { get; set; } = string.Empty;
    /// <summary>"Include" or "Exclude" the tags that match FilterPattern.</summary>
    public string FilterMode { get; set; } = "Include";
    /// <summary>
    /// When true, all tags of one flush go out as a single "tagreads" event; when false, each tag
    /// goes out as its own "tagread" event.
    /// </summary>
    public bool GroupTags { get; set; }
    /// <summary>Milliseconds between tag reports to the platform.</summary>
    public int ReportInterval { get; set; } = 1000;
}
