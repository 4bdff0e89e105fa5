using System.Text;
using System.Text.Json;
using TelriNor.Agent;
using TelriNor.Contracts;

namespace TelriNor.Tests;

public sealed class AgentTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("telrinor-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void OutboxKeepsValidEventsUntilConfirmed()
    {
        var outbox = new Outbox(Path.Combine(folder, "outbox"));
        var simulation = new AgentEvent(Guid.NewGuid(), DateTimeOffset.UtcNow, "agent.test", "simulation", "simulation");
        var mail = new AgentEvent(Guid.NewGuid(), DateTimeOffset.UtcNow, "mail.analysis", "suspicious", "teltavan-mail");
        Assert.True(outbox.Add(simulation));
        Assert.True(outbox.Add(simulation));
        Assert.False(outbox.Add(simulation with { OccurredAt = simulation.OccurredAt.AddSeconds(1) }));
        Assert.False(outbox.Add(mail with { Source = "simulation" }));
        Assert.True(outbox.Add(mail));
        Assert.True(outbox.Add(simulation with { EventId = Guid.NewGuid(), OccurredAt = DateTimeOffset.UtcNow.AddDays(-30) }));
        Assert.Equal(new[] { simulation.EventId, mail.EventId }.Order(), outbox.Take().Select(e => e.EventId).Order());
        outbox.Confirm([simulation.EventId]);
        Assert.Equal([mail], outbox.Take());
    }

    [Fact]
    public void ClientTakesOnlyABareHttpsOrigin()
    {
        using var client = AgentState.Client("https://127.0.0.1:5443");
        Assert.Equal(new Uri("https://127.0.0.1:5443/"), client.BaseAddress);
        foreach (var server in new[] { "http://127.0.0.1:5443", "https://127.0.0.1/api", "https://user:pass@127.0.0.1", "https://127.0.0.1/?a=1", "https://127.0.0.1/#a", "127.0.0.1" })
            Assert.Throws<InvalidOperationException>(() => AgentState.Client(server));
    }

    [Fact]
    public void MapTurnsSignInFailuresAndDefenderEventsIntoStableEvents()
    {
        var time = DateTimeOffset.UtcNow;
        var logon = SecurityCollector.Map("Security", 4625, 7, time)!;
        Assert.Equal(("windows.logon", "failed", "windows-eventlog"), (logon.Kind, logon.Status, logon.Source));
        Assert.Equal(logon.EventId, SecurityCollector.Map("Security", 4625, 7, time)!.EventId);
        Assert.NotEqual(logon.EventId, SecurityCollector.Map("Security", 4625, 8, time)!.EventId);
        var disabled = SecurityCollector.Map("Microsoft-Windows-Windows Defender/Operational", 5001, 1, time)!;
        Assert.True(Protocol.Valid(disabled));
        Assert.Equal(("disabled", "high"), (disabled.Status, Protocol.Severity(disabled)));
        Assert.Null(SecurityCollector.Map("Security", 4624, 1, time));
        Assert.Null(SecurityCollector.Map("Security", 1116, 1, time));
    }

    [Fact]
    public async Task FileMonitorReportsBaselineChangedAndMissing()
    {
        var outbox = new Outbox(Path.Combine(folder, "outbox"));
        var monitor = new FileMonitor(Path.Combine(folder, "baseline.json"), outbox);
        var file = Path.Combine(folder, "watched.txt");
        async Task<string> Scan()
        {
            await monitor.Scan([file], CancellationToken.None);
            var events = outbox.Take();
            outbox.Confirm(events.Select(e => e.EventId));
            return string.Join(",", events.Select(e => e.Status));
        }
        File.WriteAllText(file, "a");
        Assert.Equal("baseline", await Scan());
        Assert.Equal("", await Scan());
        File.WriteAllText(file, "b");
        Assert.Equal("changed", await Scan());
        File.Delete(file);
        Assert.Equal("missing", await Scan());
        Assert.Equal("", await Scan());
    }

    [Fact]
    public async Task InventorySnapshotsFromThisMachineAreSentAndTrafficFollows()
    {
        var inventory = new WindowsInventory();
        var resources = inventory.Resources(CancellationToken.None);
        var first = inventory.Network(CancellationToken.None);
        foreach (var report in new TelemetryReport[] { new(1, resources), new(1, Network: first), new(1, Software: inventory.Software(CancellationToken.None)) })
            Assert.NotEmpty(TelemetryCollector.SerializeBounded(report));
        Assert.Equal(Environment.ProcessorCount, resources.LogicalProcessors);
        Assert.NotEmpty(resources.Disks);
        Assert.Null(first.Traffic);
        await Task.Delay(1100);
        var second = inventory.Network(CancellationToken.None);
        Assert.NotNull(second.Traffic);
        Assert.NotEmpty(TelemetryCollector.SerializeBounded(new(1, Network: second)));
    }

    [Fact]
    public void CpuPercentCountsKernelTimeLessIdle()
    {
        Assert.Equal(75, WindowsInventory.CpuPercent(new(0, 0, 0), new(50, 100, 100)));
        Assert.Null(WindowsInventory.CpuPercent(new(50, 100, 100), new(50, 100, 100)));
        Assert.Null(WindowsInventory.CpuPercent(new(50, 100, 100), new(40, 90, 100)));
    }

    [Fact]
    public void TrafficMonitorRatesOnlyUnbrokenCountersOverOneToThreeHundredSeconds()
    {
        var monitor = new TrafficMonitor();
        Assert.Null(monitor.Observe([new("1", "eth0", null, 100, 100)], 0, 10).Sample);
        var rates = monitor.Observe([new("1", "eth0", null, 120, 140), new("2", "eth1", null, 5, 5)], 20, 10);
        Assert.Equal((2, 10d, 20d), (rates.Sample!.SampleSeconds, rates.Sample.Interfaces.Single().SentBytesPerSecond, rates.Sample.Interfaces.Single().ReceivedBytesPerSecond));
        Assert.True(rates.Partial);
        var reset = monitor.Observe([new("1", "eth0", null, 0, 0), new("2", "eth1", null, 15, 5)], 40, 10);
        Assert.Equal("eth1", reset.Sample!.Interfaces.Single().Name);
        Assert.Null(monitor.Observe([new("2", "eth1", null, 30, 5)], 40 + 3010, 10).Sample);
    }

    [Fact]
    public void SerializeBoundedTrimsProgramsAndRefusesInvalidReports()
    {
        var programs = Enumerable.Range(0, 500).Select(i => new InstalledProgram(new string('p', 150) + i, "1.0", new string('m', 150), "machine")).ToList();
        var json = TelemetryCollector.SerializeBounded(new(1, Software: new(DateTimeOffset.UtcNow, "complete", false, programs)));
        var sent = JsonSerializer.Deserialize<TelemetryReport>(json, JsonSerializerOptions.Web)!.Software!;
        Assert.True(json.Length <= TelemetryCollector.MaxSerializedBytes);
        Assert.Equal((true, "partial"), (sent.Truncated, sent.State));
        Assert.InRange(sent.Programs.Count, 1, 499);
        Assert.Throws<InvalidDataException>(() => TelemetryCollector.SerializeBounded(new(1, Software: new(DateTimeOffset.UtcNow, "complete", true, programs))));
    }

    [Fact]
    public async Task UpdateStatusIsPrintedReadAndSentAsAnUpdatesReport()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { WindowsUpdateProbe.RunToConsole(); } finally { Console.SetOut(console); }
        Assert.Equal("unavailable", WindowsUpdateProbe.ParseBounded(Encoding.UTF8.GetBytes(output.ToString()), DateTimeOffset.UtcNow)!.State);
        var snapshot = await WindowsUpdateProbe.ReadIsolatedAsync(Environment.ProcessPath!, CancellationToken.None);
        Assert.NotEmpty(TelemetryCollector.SerializeBounded(new TelemetryReport(1, Updates: snapshot)));
    }

    [Fact]
    public void ParseBoundedTakesOnlyABoundedPartialOrUnavailableSnapshot()
    {
        var now = DateTimeOffset.UtcNow;
        UpdateSnapshot? Parse(string json) => WindowsUpdateProbe.ParseBounded(Encoding.UTF8.GetBytes(json), now);
        string Snapshot(string state, string counts, DateTimeOffset? at = null) => $$"""{"capturedAt":"{{at ?? now:O}}","state":"{{state}}",{{counts}}"scope":"local-cache"}""";
        Assert.Equal(3, Parse(Snapshot("partial", "\"securityUpdates\":3,\"otherUpdates\":4,\"rebootRequired\":true,"))!.SecurityUpdates);
        Assert.Null(Parse(Snapshot("complete", "")));
        Assert.Null(Parse(Snapshot("partial", "", now.AddMinutes(-3))));
        Assert.Null(Parse(Snapshot("partial", "\"securityUpdates\":3,")));
        Assert.Null(Parse(Snapshot("partial", "\"securityUpdates\":300,\"otherUpdates\":300,")));
        Assert.Null(Parse(Snapshot("unavailable", "\"rebootRequired\":false,")));
        Assert.Null(Parse(Snapshot("partial", "\"extra\":1,")));
        Assert.Null(Parse(Snapshot("partial", "") + new string(' ', 4096)));
        Assert.True(WindowsUpdateProbe.IsSecurity("critical", []));
        Assert.True(WindowsUpdateProbe.IsSecurity("", ["x", WindowsUpdateProbe.SecurityCategory.ToUpperInvariant()]));
        Assert.False(WindowsUpdateProbe.IsSecurity("", Enumerable.Repeat("x", 32).Append(WindowsUpdateProbe.SecurityCategory)));
    }
}
