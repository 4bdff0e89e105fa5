namespace TelriNor.Contracts;

public sealed record NetworkConnection(
    int ProcessId,
    string ProcessName,
    string LocalAddress,
    int LocalPort,
    string RemoteAddress,
    int RemotePort);

/// <summary>
/// Rates are doubles because traffic is averaged over time; link speed is nullable.
/// </summary>
public sealed record InterfaceTraffic(
    string Name,
    long? LinkSpeedBitsPerSecond,
    double SentBytesPerSecond,
    double ReceivedBytesPerSecond);
