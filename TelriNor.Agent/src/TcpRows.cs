/*
 * Record pairing a NetworkConnection list with truncation and missing-process-name flags.
 */
using TelriNor.Contracts;

namespace TelriNor.Agent;

/// <summary>
/// Record equality compares Connections by list reference, not by the list's contents.
/// </summary>
public sealed record TcpRows(List<NetworkConnection> Connections, bool Truncated, bool MissingProcessNames);
