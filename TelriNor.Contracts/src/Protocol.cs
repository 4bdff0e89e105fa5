/*
 * Defines the messages passed between an agent and its server: enrollment, batches of events, and
 * a receipt listing accepted event ids. Protocol holds the schema version, a batch size constant
 * and the list of known event kinds, and it checks each event against them. Each kind allows a
 * fixed set of statuses and exactly one source string. Severity then grades a status from high
 * down to info.
 */
namespace TelriNor.Contracts;

public sealed record EnrollmentRequest(
    string Code,
    string DeviceName,
    string AgentVersion,
    string Credential);

public sealed record EnrollmentResponse(Guid DeviceId);

public sealed record AgentEvent(
    Guid EventId,
    DateTimeOffset OccurredAt,
    string Kind,
    string Status,
    string Source);

public sealed record EventBatch(
    int SchemaVersion,
    string AgentVersion,
    List<AgentEvent> Events);

public sealed record BatchReceipt(List<Guid> AcceptedIds);

public static class Protocol
{
    public const int Version = 1;
    public const int MaxBatch = 50;

    public static readonly string[] Kinds =
    {
        "antivirus.health",
        "firewall.health",
        "mail.analysis",
        "agent.test",
        "windows.logon",
        "defender.event",
        "file.integrity",
        "collector.health",
    };

    /// <summary>
    /// An event passes only if its id is non-empty, its kind is listed, its status is allowed for
    /// that kind and its source equals the one source for that kind. "antivirus.health" and
    /// "firewall.health" use the default arms. For example, windows.logon with status "failed" and
    /// source "windows-eventlog" passes, but status "success" fails.
    /// </summary>
    public static bool Valid(AgentEvent e) =>
        e.EventId != Guid.Empty && Kinds.Contains(e.Kind) && e.Kind switch
        {
            "mail.analysis" => e.Status is "dangerous" or "suspicious" or "incomplete" or "no-alerts",
            "agent.test" => e.Status == "simulation",
            "windows.logon" => e.Status == "failed",
            "defender.event" => e.Status is "detected" or "action-taken" or "disabled",
            "file.integrity" => e.Status is "baseline" or "changed" or "missing" or "unknown",
            "collector.health" => e.Status is "active" or "unknown",
            _ => e.Status is "active" or "attention" or "inactive" or "unknown"
        } &&
        e.Source == e.Kind switch
        {
            "mail.analysis" => "teltavan-mail",
            "agent.test" => "simulation",
            "windows.logon" => "windows-eventlog",
            "defender.event" => "defender-eventlog",
            "file.integrity" => "file-monitor",
            "collector.health" => "windows-eventlog",
            _ => "windows-security-center"
        };

    public static string Severity(AgentEvent e)
    {
        // agent.test is checked first so simulations always grade "info", whatever their status.
        // Statuses not listed below, such as "active", "baseline" or "no-alerts", grade "info".
        return e.Kind == "agent.test"
            ? "info"
            : e.Status switch
            {
                "dangerous" or "inactive" or "detected" or "disabled" => "high",
                "attention" or "suspicious" or "changed" or "missing" => "medium",
                "incomplete" or "unknown" or "failed" => "low",
                _ => "info"
            };
    }

    /// <summary>
    /// Requires exactly 64 characters, each a hex digit in either case. A null string throws on the
    /// Length check.
    /// </summary>
    public static bool SecretValid(string s) => s.Length == 64 && s.All(Uri.IsHexDigit);
}

public sealed record DiskSnapshot(string Name, long TotalBytes, long FreeBytes);
