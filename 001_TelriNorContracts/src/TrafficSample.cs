namespace TelriNor.Contracts;

/// <summary>
/// Per-adapter, per-second traffic counters sampled in real time.
/// </summary>
public sealed record TrafficSample(
    double SampleSeconds,
    List<InterfaceTraffic> Interfaces);

/// <summary>
/// One adapter's traffic rate over the sample interval.
/// <see cref="SentBytesPerSecond"/> versus <see cref="ReceivedBytesPerSecond"/>
/// distinguishes a host receiving data it did not ask for (an inbound flood)
/// from a host sending data out, even when the combined total looks similar.
/// </summary>
public sealed record InterfaceTraffic(
    string Name,
    long LinkSpeedBitsPerSecond,
    double SentBytesPerSecond,
    double ReceivedBytesPerSecond);
