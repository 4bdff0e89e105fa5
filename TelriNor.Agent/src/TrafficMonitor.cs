/*
 * Turns successive readings of per-interface byte counters into send and receive rates. The
 * previous call's readings and timestamp are kept as state, so each Observe compares against the
 * one before it. Invalid, duplicate, new or reset counters are dropped and flagged as partial
 * rather than yielding rates.
 */
using TelriNor.Contracts;

namespace TelriNor.Agent;

/// <summary>Rates are derived only from the two latest finite observations for unchanged lifetime-readings interfaces; any counter reset or ambiguity leaves traffic omitted.</summary>
public sealed record NicCounters(string Id, string Name, long? LinkSpeedBitsPerSecond, long SentBytes, long ReceivedBytes);
public sealed record TrafficObservation(TrafficSample? Sample, bool Partial, bool Truncated);

public sealed class TrafficMonitor
{
    public const int MaxInterfaces = 32;
    Dictionary<string, NicCounters> previous = new(StringComparer.Ordinal);
    long? previousTimestamp;
    public void Reset()
    {
        previous.Clear();
        previousTimestamp = null;
    }
    public TrafficObservation Observe(IReadOnlyCollection<NicCounters> readings, long timestamp, long frequency, bool partial = false, bool truncated = false)
    {
        var current = new Dictionary<string, NicCounters>(StringComparer.Ordinal);
        foreach (var reading in readings.Take(MaxInterfaces))
        {
            // TryAdd comes last, so only readings that pass the checks are stored; a repeated ID
            // keeps the first reading and flags the rest.
            if (string.IsNullOrEmpty(reading.Id) || reading.Id.Length > 256
                || !TelemetryProtocol.Text(reading.Name, 160, true)
                || reading.SentBytes < 0 || reading.ReceivedBytes < 0
                || reading.LinkSpeedBitsPerSecond is < 0 or > 1_000_000_000_000_000_000 || !current.TryAdd(reading.Id, reading))
                partial = true;
        }
        if (readings.Count > MaxInterfaces) { truncated = true; partial = true; }
        // Elapsed seconds are the tick delta over frequency: timestamps 10,000,000 and 30,000,000
        // at 10,000,000 ticks per second give 2 s, and SentBytes going from 1,000 to 5,000 then
        // yields 2,000 bytes per second. With no prior timestamp, no forward progress or no
        // positive frequency it is NaN, and outside 1 to 300 s no rates are produced.
        var elapsed = previousTimestamp is { } lastTimestamp && timestamp > lastTimestamp && frequency > 0 ? (double)(timestamp - lastTimestamp) / frequency : double.NaN;
        var values = new List<InterfaceTraffic>();
        if (double.IsFinite(elapsed) && elapsed is >= 1 and <= 300)
            foreach (var (id, reading) in current)
            {
                if (!previous.TryGetValue(id, out var old) || reading.SentBytes < old.SentBytes || reading.ReceivedBytes < old.ReceivedBytes)
                {
                    partial = true;
                    continue;
                }
                var sent = (reading.SentBytes - old.SentBytes) / elapsed;
                var received = (reading.ReceivedBytes - old.ReceivedBytes) / elapsed;
                if (!double.IsFinite(sent) || !double.IsFinite(received) || sent > 1e12 || received > 1e12)
                {
                    partial = true;
                    continue;
                }
                values.Add(new(reading.Name, reading.LinkSpeedBitsPerSecond, sent, received));
            }
        else
            partial = true;
        // The stored readings are replaced even when no rates were produced, so the next call
        // compares against this one.
        previous = current;
        // An unusable timestamp clears the stored one, so the next call cannot compute a rate.
        previousTimestamp = frequency > 0 && timestamp >= 0 ? timestamp : null;
        return new(values.Count == 0 ? null : new(elapsed, values), partial || values.Count == 0, truncated);
    }
}
