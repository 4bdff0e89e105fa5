// Stands in for the Windows event log, which this machine lacks: compiled into the agent only when
// it is built off Windows. Each channel's records come from eventlog/<channel>.json in the agent's
// state folder, a JSON array of {"Id", "RecordId", "TimeCreated"}, with "/" in the channel name
// written "%4" as Windows names its log files. A missing file is an empty channel.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader;

internal sealed class EventRecord : IDisposable
{
    public int Id { get; init; }
    public long? RecordId { get; init; }
    public DateTime? TimeCreated { get; init; }
    public void Dispose() { }
}

/// <summary>Of the XPath query, only the EventID list and the timediff window in milliseconds are read.</summary>
internal sealed class EventLogQuery
{
    public EventLogQuery(string path, PathType pathType, string query) { Path = path; Query = query; }
    public string Path { get; }
    public string Query { get; }
    public bool ReverseDirection { get; set; }
}

internal sealed class EventLogReader : IDisposable
{
    private readonly Queue<EventRecord> records;
    public int BatchSize { get; set; }

    public EventLogReader(EventLogQuery eventQuery)
    {
        var file = IO.Path.Combine(TelriNor.Agent.AgentState.Root, "eventlog", eventQuery.Path.Replace("/", "%4") + ".json");
        List<EventRecord> all;
        try { all = File.Exists(file) ? JsonSerializer.Deserialize<List<EventRecord>>(File.ReadAllText(file)) ?? [] : []; }
        catch (JsonException error) { throw new EventLogException(error.Message); }
        var ids = Regex.Matches(eventQuery.Query, @"EventID=(\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToHashSet();
        var window = Regex.Match(eventQuery.Query, @"timediff\(@SystemTime\) <= (\d+)");
        var now = DateTime.UtcNow;
        var chosen = all.Where(r => (ids.Count == 0 || ids.Contains(r.Id))
            && (!window.Success || r.TimeCreated is { } time && (now - time.ToUniversalTime()).TotalMilliseconds <= double.Parse(window.Groups[1].Value)));
        records = new(eventQuery.ReverseDirection ? chosen.OrderByDescending(r => r.RecordId) : chosen.OrderBy(r => r.RecordId));
    }

    /// <summary>Returns null once every record was read.</summary>
    public EventRecord? ReadEvent(TimeSpan timeout) => records.TryDequeue(out var record) ? record : null;

    public void Dispose() { }
}
