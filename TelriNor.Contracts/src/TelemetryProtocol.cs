/*
 * Decides whether a decoded telemetry report is acceptable at a given moment, and for an accepted
 * report, which snapshot kind it carries and when that snapshot was captured. Valid rejects any
 * report that is not schema version 1 or does not hold exactly one snapshot. It then checks that
 * snapshot's timestamp, state word, text fields, numeric ranges and list sizes through the small
 * private helpers. Kind and CapturedAt assume Valid has already passed: they take the first
 * non-null snapshot and fall back to the updates one.
 */
using System.Net;

namespace TelriNor.Contracts;

/// <summary>
/// Validation for the telemetry wire format: version 1 envelopes carrying
/// exactly one snapshot of the four a collector publishes, with every text
/// field length- and control-character-checked.
/// </summary>
public static class TelemetryProtocol
{
    public const int Version = 1;
    public const int MaxPrograms = 500;
    public const int MaxConnections = 256;
    public const int MaxDisks = 32;
    public const int MaxBodyBytes = 131_072;

    /// <summary>
    /// Null is accepted unless required. Otherwise the text is rejected if it is longer than max,
    /// if it is required but empty or whitespace, or if it contains any control character. So an
    /// empty optional string passes, while "a\tb" fails because tab is a control character.
    /// </summary>
    public static bool Text(string? value, int max, bool required = false)
    {
        if (value is null) return !required;
        if (value.Length > max) return false;
        if (required && string.IsNullOrWhiteSpace(value)) return false;
        return !value.Any(char.IsControl);
    }

    /// <summary>
    /// The capture time must lie between one day before now and five minutes after it, so with now
    /// at 12:00 a time of 12:04 passes and 12:06 fails.
    /// </summary>
    private static bool Time(DateTimeOffset time, DateTimeOffset now)
        => time >= now.AddDays(-1) && time <= now.AddMinutes(5);

    private static bool State(string state)
        => state is "complete" or "partial" or "unavailable";

    /// <summary>
    /// Null means not reported; otherwise the count must be between zero and 10^18.
    /// </summary>
    private static bool Bytes(long? n)
        => n is null or (>= 0 and <= 1_000_000_000_000_000_000);

    /// <summary>
    /// Requires 1 to 64 characters that parse as an IP address, so null or empty input fails.
    /// </summary>
    private static bool Address(string? address)
        => address is { Length: > 0 and <= 64 }
           && IPAddress.TryParse(address, out _);

    public static bool Valid(TelemetryReport? report, DateTimeOffset now)
    {
        if (report is null || report.SchemaVersion != Version) return false;

        // Counts the present snapshots, so a report carrying none, or two or more, is rejected
        // before any field is examined.
        int kinds = (report.Resources is not null ? 1 : 0)
            + (report.Software is not null ? 1 : 0)
            + (report.Network is not null ? 1 : 0)
            + (report.Updates is not null ? 1 : 0);
        if (kinds != 1) return false;

        if (report.Resources is { } resources)
        {
            // Available memory, when reported, must not exceed the total. Disk names are required
            // and must be unique ignoring case, so "C:" and "c:" together fail. The uniqueness
            // count runs only after every disk has passed the per-item checks.
            bool ok = Time(resources.CapturedAt, now)
                && State(resources.State)
                && Text(resources.OsName, 160)
                && Text(resources.OsVersion, 80)
                && Text(resources.OsBuild, 80)
                && Text(resources.Architecture, 24)
                && Text(resources.Processor, 160)
                && resources.UptimeSeconds is null or (>= 0 and <= 315_576_000L)
                && resources.LogicalProcessors is null or (>= 1 and <= 4096)
                && resources.CpuPercent is null or (>= 0d and <= 100d)
                && Bytes(resources.MemoryTotalBytes)
                && Bytes(resources.MemoryAvailableBytes)
                && (resources.MemoryAvailableBytes is null
                    || resources.MemoryAvailableBytes <= resources.MemoryTotalBytes)
                && resources.Disks is { Count: <= MaxDisks }
                && resources.Disks.All(d => d is not null
                    && Text(d.Name, 16, required: true)
                    && Bytes(d.TotalBytes) && Bytes(d.FreeBytes)
                    && d.FreeBytes <= d.TotalBytes)
                && resources.Disks.Select(d => d.Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count() == resources.Disks.Count;
            if (ok) return true;
        }

        if (report.Software is { } software)
        {
            // A truncated program list may not claim state "complete"; it must be marked "partial"
            // or "unavailable".
            bool ok = Time(software.CapturedAt, now)
                && State(software.State)
                && software.Programs is { Count: <= MaxPrograms }
                && software.Programs.All(p => p is not null
                    && Text(p.Name, 160, required: true)
                    && Text(p.Version, 80)
                    && Text(p.Publisher, 160)
                    && p.Scope is "machine" or "user")
                && (!software.Truncated || software.State is not "complete");
            if (ok) return true;
        }

        if (report.Network is { } network)
        {
            // Ports must be 1 to 65535, so port 0 is rejected. Traffic is optional, but when
            // present its sample window must be 1 to 300 seconds and every rate must be finite and
            // between 0 and 1e12.
            bool ok = Time(network.CapturedAt, now)
                && State(network.State)
                && network.Connections is { Count: <= MaxConnections }
                && network.Connections.All(c => c is not null
                    && c.ProcessId >= 0
                    && Text(c.ProcessName, 160)
                    && Address(c.LocalAddress) && Address(c.RemoteAddress)
                    && c.LocalPort is >= 1 and <= 65535
                    && c.RemotePort is >= 1 and <= 65535)
                && (!network.Truncated || network.State is not "complete")
                && (network.Traffic is null || (double.IsFinite(network.Traffic.SampleSeconds)
                    && network.Traffic.SampleSeconds >= 1
                    && network.Traffic.SampleSeconds <= 300
                    && network.Traffic.Interfaces is { Count: <= MaxDisks }
                    && network.Traffic.Interfaces.All(i => i is not null
                        && Text(i.Name, 160, required: true)
                        && Bytes(i.LinkSpeedBitsPerSecond)
                        && double.IsFinite(i.SentBytesPerSecond)
                        && i.SentBytesPerSecond is >= 0 and <= 1e12
                        && double.IsFinite(i.ReceivedBytesPerSecond)
                        && i.ReceivedBytesPerSecond is >= 0 and <= 1e12)));
            if (ok) return true;
        }

        if (report.Updates is { } updates)
        {
            bool ok = Time(updates.CapturedAt, now)
                && State(updates.State)
                && updates.Scope == "local-cache"
                && updates.SecurityUpdates is null or (>= 0 and <= 10_000)
                && updates.OtherUpdates is null or (>= 0 and <= 10_000);
            if (ok) return true;
        }

        // Reached when the single present snapshot failed its checks.
        return false;
    }

    public static string Kind(TelemetryReport r)
        => r.Resources is not null ? "resources"
           : r.Software is not null ? "software"
           : r.Network is not null ? "network"
           : "updates";

    public static DateTimeOffset CapturedAt(TelemetryReport r)
        => (r.Resources?.CapturedAt ?? r.Software?.CapturedAt ?? r.Network?.CapturedAt)
            ?? r.Updates!.CapturedAt;
}
