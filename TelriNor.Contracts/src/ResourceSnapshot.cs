/*
 * Holds one timestamped reading of a host: OS identity, uptime, CPU and memory figures, and a list
 * of disk entries.
 */
using System;
using System.Collections.Generic;

namespace TelriNor.Contracts;

/// <summary>
/// Any figure declared nullable may be null; Disks is not nullable.
/// </summary>
public sealed record ResourceSnapshot(
    DateTimeOffset CapturedAt,
    string State,
    string? OsName,
    string? OsVersion,
    string? OsBuild,
    string? Architecture,
    string? Processor,
    long? UptimeSeconds,
    int? LogicalProcessors,
    double? CpuPercent,
    long? MemoryTotalBytes,
    long? MemoryAvailableBytes,
    List<DiskSnapshot> Disks);
