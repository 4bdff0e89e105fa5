namespace TelriNor.Contracts;

/// <summary>
/// Per-adapter, per-second traffic counters sampled in real time.
/// </summary>
public sealed record TrafficSample(
    double SampleSeconds,
    List<InterfaceTraffic> Interfaces);
