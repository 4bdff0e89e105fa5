namespace TelriNor.Contracts;

/// <summary>
/// A bounded list of active TCP connections with their owning process.
/// <see cref="Truncated"/> indicates the connection count exceeded the cap
/// and the returned list is a subset.
///
/// <see cref="Traffic"/> holds the real-time per-interface sample when one is
/// available (see <see cref="TrafficSample"/>). <see cref="State"/> describes
/// whether the connection list at least was read completely, not whether every
/// optional piece (like the traffic sample) is present.
/// </summary>
public sealed record NetworkSnapshot(
    DateTimeOffset CapturedAt,
    string State,     // complete | partial | unavailable
    bool Truncated,
    List<NetworkConnection> Connections,
    TrafficSample? Traffic = null);

public sealed record NetworkConnection(
    int ProcessId,
    string ProcessName,
    string LocalAddress,
    int LocalPort,
    string RemoteAddress,
    int RemotePort);

/// <summary>
/// One adapter's traffic rate over the sample interval.
/// <see cref="SentBytesPerSecond"/> versus <see cref="ReceivedBytesPerSecond"/>
/// distinguishes a host receiving data it did not ask for (an inbound flood)
/// from a host sending data out, even when the combined total looks similar.
/// Rates are doubles because traffic is averaged over time; link speed is nullable.
/// </summary>
public sealed record InterfaceTraffic(
    string Name,
    long? LinkSpeedBitsPerSecond,
    double SentBytesPerSecond,
    double ReceivedBytesPerSecond);
