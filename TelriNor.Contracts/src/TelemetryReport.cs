/*
 * Holds a schema version plus four optional snapshots; valid reports set exactly one.
 */
namespace TelriNor.Contracts;

public sealed record TelemetryReport(
    int SchemaVersion,
    ResourceSnapshot? Resources = null,
    SoftwareSnapshot? Software = null,
    NetworkSnapshot? Network = null,
    UpdateSnapshot? Updates = null);
