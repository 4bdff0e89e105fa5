namespace TelriNor.Contracts;

/// <summary>
/// Update availability as currently known on the host. Counts are from the
/// local last-search cache: they describe what the host currently knows is
/// applicable, not an authoritative server decision, and are null rather
/// than zero when they could not be read.
/// </summary>
public sealed record UpdateSnapshot(
    DateTimeOffset CapturedAt,
    string State,
    int? SecurityUpdates,
    int? OtherUpdates,
    bool? RebootRequired,
    string Scope);
