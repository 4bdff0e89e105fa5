/*
 * Holds the installed programs seen at one capture time, each with an optional version and
 * publisher and a scope string.
 */
using System;
using System.Collections.Generic;

namespace TelriNor.Contracts;

public sealed record InstalledProgram(
    string Name,
    string? Version,
    string? Publisher,
    string Scope);

public sealed record SoftwareSnapshot(
    DateTimeOffset CapturedAt,
    string State,
    bool Truncated,
    List<InstalledProgram> Programs);
