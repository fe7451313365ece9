namespace R700Edge.Handlers;

/// <summary>
/// Event args for when a tag is read.
/// </summary>
public class TagReadEventArgs : EventArgs
{
    public required string Epc { get; init; }
    public required int Antenna { get; init; }
    public required int Rssi { get; init; }
    public required DateTime Timestamp { get; init; }
    /// <summary>
    /// Tid and PcBits are the only optional members, and consumers must handle null for either.
    /// </summary>
    public string? Tid { get; init; }
    public string? PcBits { get; init; }
}

/// <summary>
/// Event args for GPI state changes.
/// </summary>
public class GpiChangedEventArgs : EventArgs
{
    public required int Port { get; init; }
    public required bool State { get; init; }
    public required DateTime Timestamp { get; init; }
}
