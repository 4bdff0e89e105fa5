/*
 * Every five minutes, reads the collector settings JSON under the agent root. When enabled, it
 * scans two Windows event logs for the mapped records and queues each as an agent event in the
 * outbox, then runs the file-baseline scan if files are listed. One 15-second budget per cycle
 * bounds both scans. The lower time bound advances only after a scan with no failures, so an
 * incomplete scan is retried over the same window, and scan health is queued as its own event.
 */
using System.Diagnostics.Eventing.Reader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelriNor.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelriNor.Agent;

public sealed class SecurityCollector(Outbox outbox, ILogger<SecurityCollector> log) : BackgroundService
{
    /// <summary>
    /// Returns null for any channel and ID pair outside the four mapped ones. The Guid is the first
    /// 16 bytes of a SHA-256 over channel, record ID and UTC ticks, so the same record read again
    /// in an overlapping scan gets the same identifier.
    /// </summary>
    public static AgentEvent? Map(string channel, int id, long record, DateTimeOffset time)
    {
        var (kind, outcome, source) = (channel, id) switch
        {
            ("Security", 4625) => ("windows.logon", "failed", "windows-eventlog"),
            ("Microsoft-Windows-Windows Defender/Operational", 1116) => ("defender.event", "detected", "defender-eventlog"),
            ("Microsoft-Windows-Windows Defender/Operational", 1117) => ("defender.event", "action-taken", "defender-eventlog"),
            ("Microsoft-Windows-Windows Defender/Operational", 5001) => ("defender.event", "disabled", "defender-eventlog"),
            _ => ("", "", "")
        };
        if (kind == "") return null;
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{channel}|{record}|{time.UtcTicks}"));
        return new(new(bytes[..16]), time, kind, outcome, source);
    }
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Bounded catch-up after downtime; intervening records may be lost.
        var last = DateTimeOffset.UtcNow.AddMinutes(-15);
        string? previousHealth = null;
        var healthAt = DateTimeOffset.MinValue;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var file = Path.Combine(AgentState.Root, "collectors.json");
                // A missing file, or one over 64 KiB, skips this cycle; rereading the file each
                // cycle lets edits apply without a restart.
                if (File.Exists(file) && new FileInfo(file).Length <= 65_536)
                {
                    var configuration = JsonSerializer.Deserialize<CollectorOptions>(await File.ReadAllTextAsync(file, ct)) ?? new(false, null);
                    using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The same linked budget bounds the event loop and then the file scan, so time
                    // spent on events shrinks what the file scan gets.
                    budget.CancelAfter(TimeSpan.FromSeconds(15));
                    if (configuration.WindowsEvents)
                    {
                        var scanStarted = DateTimeOffset.UtcNow;
                        var scanHealthy = true;
                        foreach (var channel in new[] { "Security", "Microsoft-Windows-Windows Defender/Operational" })
                        {
                            try
                            {
                                var predicate = channel == "Security" ? "EventID=4625" : "EventID=1116 or EventID=1117 or EventID=5001";
                                // The filter matches the last 900000 ms, the same 15 minutes as
                                // the initial bound; reading newest first means that if the
                                // 100-record cap is hit, the oldest records in the window go
                                // unread.
                                var query = new EventLogQuery(channel, PathType.LogName, $"*[System[({predicate}) and TimeCreated[timediff(@SystemTime) <= 900000]]]") { ReverseDirection = true };
                                using var reader = new EventLogReader(query) { BatchSize = 16 };
                                var consumed = 0;
                                while (consumed++ < 100 && !budget.IsCancellationRequested)
                                {
                                    using var record = reader.ReadEvent(TimeSpan.FromMilliseconds(250));
                                    if (record is null) break;
                                    if (record.TimeCreated is not { } created || record.RecordId is not { } recordId) continue;
                                    var when = new DateTimeOffset(created.ToUniversalTime());
                                    // Records after scanStarted are left for the next scan, whose
                                    // lower bound becomes scanStarted once this scan is healthy.
                                    if (when <= last || when > scanStarted) continue;
                                    var candidate = Map(channel, record.Id, recordId, when);
                                    if (candidate is not null && !outbox.Add(candidate)) { scanHealthy = false; break; }
                                }
                                // The loop increments before comparing, so exhausting the cap
                                // leaves consumed at 101 and marks the scan unhealthy, as do an
                                // expired budget and a rejected Add.
                                if (consumed > 100 || budget.IsCancellationRequested) scanHealthy = false;
                            }
                            catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or System.Security.SecurityException)
                            {
                                scanHealthy = false;
                            }
                        }
                        var health = scanHealthy ? "active" : "unknown";
                        // Health is queued on change or after six hours; its bookkeeping updates
                        // only if the outbox accepts it, so a rejected one is retried next cycle.
                        if (health != previousHealth || scanStarted - healthAt > TimeSpan.FromHours(6))
                        {
                            if (outbox.Add(new(Guid.NewGuid(), scanStarted, "collector.health", health, "windows-eventlog")))
                            { previousHealth = health; healthAt = scanStarted; }
                        }
                        if (scanHealthy) last = scanStarted;
                    }
                    if (configuration.Files is { Length: > 0 })
                        await new FileMonitor(Path.Combine(AgentState.Root, "file-baseline.json"), outbox).Scan(configuration.Files, budget.Token);
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { log.LogWarning("Recolha interrompida pelo limite de tempo; cobertura incompleta."); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { log.LogWarning("Configuração ou recolha indisponível. Verifique collectors.json; nenhum conteúdo foi enviado."); }
            // Host cancellation is not caught above, so it ends ExecuteAsync from the scan or from
            // this delay.
            await Task.Delay(TimeSpan.FromMinutes(5), ct);
        }
    }
}
