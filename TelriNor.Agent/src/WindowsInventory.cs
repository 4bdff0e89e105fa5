using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using TelriNor.Contracts;

namespace TelriNor.Agent;

/// <summary>
/// Reads the resources, network and software snapshots. The registry, kernel32 and iphlpapi reads
/// run only on Windows; elsewhere their values stay null, since null means "not captured", and the
/// portable reads still run. Every snapshot returned passes TelemetryProtocol.Valid.
/// </summary>
public sealed class WindowsInventory
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx { public uint Length, MemoryLoad; public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual; }

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(byte[] table, ref int size, bool order, int family, int tableClass, uint reserved);

    private readonly TrafficMonitor traffic = new();
    private CpuCounters? previousCpu;

    public ResourceSnapshot Resources(CancellationToken ct)
    {
        var captured = DateTimeOffset.UtcNow;
        var partial = false;
        string? Checked(string? value, int max) { if (TelemetryProtocol.Text(value, max)) return value; partial = true; return null; }
        double? cpu = null;
        long? memoryTotal = null, memoryAvailable = null;
        string? processor = null;
        if (OperatingSystem.IsWindows())
        {
            if (GetSystemTimes(out var idle, out var kernel, out var user))
            {
                var now = new CpuCounters(idle, kernel, user);
                if (previousCpu is { } old) cpu = CpuPercent(old, now);
                previousCpu = now;
            }
            var memory = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            if (GlobalMemoryStatusEx(ref memory) && memory.AvailPhys <= memory.TotalPhys) { memoryTotal = (long)memory.TotalPhys; memoryAvailable = (long)memory.AvailPhys; }
            try { processor = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
        var disks = new List<DiskSnapshot>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            // A disk that would fail the contract (a long or repeated name, more than MaxDisks) is
            // left out and the snapshot marked partial.
            if (ct.IsCancellationRequested || disks.Count == TelemetryProtocol.MaxDisks) { partial = true; break; }
            try
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                if (TelemetryProtocol.Text(drive.Name, 16, required: true) && !disks.Any(d => string.Equals(d.Name, drive.Name, StringComparison.OrdinalIgnoreCase)))
                    disks.Add(new(drive.Name, drive.TotalSize, Math.Min(drive.TotalFreeSpace, drive.TotalSize)));
                else partial = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { partial = true; }
        }
        var version = Environment.OSVersion.Version;
        var (osName, osVersion, osBuild) = (Checked(RuntimeInformation.OSDescription, 160), Checked(version.ToString(), 80), Checked(version.Build.ToString(), 80));
        processor = Checked(processor, 160);
        partial |= processor is null || cpu is null || memoryTotal is null;
        return new(captured, partial ? "partial" : "complete", osName, osVersion, osBuild, RuntimeInformation.OSArchitecture.ToString(), processor,
            Environment.TickCount64 / 1000, Environment.ProcessorCount, cpu, memoryTotal, memoryAvailable, disks);
    }

    /// <summary>
    /// Kernel time includes idle time, so busy time is kernel plus user less idle. Counters that did
    /// not move, or went back, give null.
    /// </summary>
    public static double? CpuPercent(CpuCounters old, CpuCounters now)
    {
        var total = (double)(now.Kernel - old.Kernel) + (now.User - old.User);
        var percent = 100 * (total - (now.Idle - old.Idle)) / total;
        return now.Kernel >= old.Kernel && now.User >= old.User && now.Idle >= old.Idle && percent is >= 0 and <= 100 ? percent : null;
    }

    public NetworkSnapshot Network(CancellationToken ct)
    {
        var captured = DateTimeOffset.UtcNow;
        var rows = OperatingSystem.IsWindows() ? Connections(ct) : null;
        var readings = new List<NicCounters>();
        // An interface whose counters could not be read gives no rate on this call.
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                var statistics = nic.GetIPStatistics();
                readings.Add(new(nic.Id, nic.Name, nic.Speed >= 0 ? nic.Speed : null, statistics.BytesSent, statistics.BytesReceived));
            }
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException) { }
        var sample = ct.IsCancellationRequested ? null : traffic.Observe(readings, Stopwatch.GetTimestamp(), Stopwatch.Frequency).Sample;
        // State speaks of the connection list; where it could not be read at all, a traffic sample
        // alone makes the snapshot partial.
        var state = rows is null ? sample is null ? "unavailable" : "partial"
            : rows.Truncated || rows.MissingProcessNames ? "partial" : "complete";
        return new(captured, state, rows?.Truncated ?? false, rows?.Connections ?? [], sample);
    }

    private static TcpRows Connections(CancellationToken ct)
    {
        var connections = new List<NetworkConnection>();
        bool truncated = false, missing = false;
        var names = new Dictionary<int, string?>();
        // AF_INET and AF_INET6 with TCP_TABLE_OWNER_PID_CONNECTIONS (4): MIB_TCPROW_OWNER_PID is 24
        // bytes and MIB_TCP6ROW_OWNER_PID 56, each after a four-byte row count.
        foreach (var (family, rowSize) in new[] { (2, 24), (23, 56) })
        {
            var table = Array.Empty<byte>();
            var size = 0;
            uint result;
            while ((result = GetExtendedTcpTable(table, ref size, false, family, 4, 0)) == 122) table = new byte[size];
            if (result != 0 || ct.IsCancellationRequested) { missing = true; continue; }
            var count = BitConverter.ToInt32(table, 0);
            for (var i = 0; i < count; i++)
            {
                if (connections.Count == TelemetryProtocol.MaxConnections) { truncated = true; break; }
                var row = 4 + i * rowSize;
                // Ports are in network byte order in the low two bytes of their field.
                int Port(int offset) => table[row + offset] << 8 | table[row + offset + 1];
                var (local, localPort, remote, remotePort, pid) = family == 2
                    ? (new IPAddress(table.AsSpan(row + 4, 4)), Port(8), new IPAddress(table.AsSpan(row + 12, 4)), Port(16), BitConverter.ToInt32(table, row + 20))
                    : (new IPAddress(table.AsSpan(row, 16)), Port(20), new IPAddress(table.AsSpan(row + 24, 16)), Port(44), BitConverter.ToInt32(table, row + 52));
                if (localPort == 0 || remotePort == 0 || pid < 0) { missing = true; continue; }
                if (!names.TryGetValue(pid, out var name))
                {
                    try { using var process = Process.GetProcessById(pid); name = process.ProcessName; }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { name = null; }
                    names[pid] = name = TelemetryProtocol.Text(name, 160, required: true) ? name : null;
                }
                missing |= name is null;
                connections.Add(new(pid, name ?? "", local.ToString(), localPort, remote.ToString(), remotePort));
            }
        }
        return new(connections, truncated, missing);
    }

    public SoftwareSnapshot Software(CancellationToken ct)
    {
        var captured = DateTimeOffset.UtcNow;
        if (!OperatingSystem.IsWindows()) return new(captured, "unavailable", false, []);
        const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        var programs = new List<InstalledProgram>();
        bool partial = false, read = false;
        var keys = new List<(RegistryKey Hive, string Path, string Scope)>
        {
            (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), Uninstall, "machine"),
            (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), Uninstall, "machine"),
        };
        try { keys.AddRange(Registry.Users.GetSubKeyNames().Select(user => (Registry.Users, $@"{user}\{Uninstall}", "user"))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { partial = true; }
        foreach (var (hive, path, scope) in keys)
        {
            if (ct.IsCancellationRequested) { partial = true; break; }
            try
            {
                using var key = hive.OpenSubKey(path);
                if (key is null) continue;
                read = true;
                foreach (var name in key.GetSubKeyNames())
                {
                    using var entry = key.OpenSubKey(name);
                    if (entry is null || entry.GetValue("SystemComponent") is 1 || entry.GetValue("DisplayName") is not string displayName) continue;
                    var program = new InstalledProgram(displayName, entry.GetValue("DisplayVersion") as string, entry.GetValue("Publisher") as string, scope);
                    if (TelemetryProtocol.Text(program.Name, 160, required: true) && TelemetryProtocol.Text(program.Version, 80) && TelemetryProtocol.Text(program.Publisher, 160))
                        programs.Add(program);
                    else partial = true;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { partial = true; }
        }
        // On a 32-bit system both views are the same key, so repeated entries are dropped.
        programs = programs.Distinct().ToList();
        var truncated = programs.Count > TelemetryProtocol.MaxPrograms;
        return new(captured, !read ? "unavailable" : partial || truncated ? "partial" : "complete", truncated, programs.Take(TelemetryProtocol.MaxPrograms).ToList());
    }
}
