/*
 * Immutable value type grouping three unsigned 64-bit counters: idle, kernel and user.
 */
namespace TelriNor.Agent;

public readonly record struct CpuCounters(ulong Idle, ulong Kernel, ulong User);
