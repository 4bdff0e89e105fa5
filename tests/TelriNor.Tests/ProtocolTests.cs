/*
 * Tests for the event check and severity grading in Protocol, the secret-format check, and the
 * telemetry report check in TelemetryProtocol. Each test builds records in place and asserts the
 * accept, reject or grade outcome.
 */
using TelriNor.Contracts;

namespace TelriNor.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Each row pairs a kind and status with a source and the expected verdict. For example,
    /// firewall.health "attention" is accepted from windows-security-center, but "active" from
    /// windows-eventlog is refused, and the capitalised "Simulation" row expects rejection.
    /// </summary>
    [Theory]
    [InlineData("antivirus.health", "attention", "windows-security-center", true)]
    [InlineData("firewall.health", "attention", "windows-security-center", true)]
    [InlineData("firewall.health", "active", "windows-eventlog", false)]
    [InlineData("mail.analysis", "no-alerts", "teltavan-mail", true)]
    [InlineData("mail.analysis", "active", "teltavan-mail", false)]
    [InlineData("agent.test", "Simulation", "simulation", false)]
    [InlineData("windows.logon", "failed", "windows-eventlog", true)]
    [InlineData("collector.health", "unknown", "windows-eventlog", true)]
    [InlineData("defender.event", "disabled", "defender-eventlog", true)]
    [InlineData("file.integrity", "disabled", "file-monitor", false)]
    [InlineData("file.integrity", "changed", "file-monitor", true)]
    [InlineData("other.kind", "active", "windows-security-center", false)]
    public void ValidTakesOnlyEachKindsStatusesFromItsSource(string kind, string status, string source, bool valid)
    {
        Assert.Equal(valid, Protocol.Valid(new(Guid.NewGuid(), DateTimeOffset.UtcNow, kind, status, source)));
        // An empty Guid must be refused even for a simulation record.
        Assert.False(Protocol.Valid(new(Guid.Empty, DateTimeOffset.UtcNow, "agent.test", "simulation", "simulation")));
    }

    /// <summary>
    /// agent.test grades as info even with a "dangerous" status, and the "x" source shows grading
    /// is asserted apart from source checks.
    /// </summary>
    [Theory]
    [InlineData("agent.test", "dangerous", "info")]
    [InlineData("defender.event", "disabled", "high")]
    [InlineData("antivirus.health", "attention", "medium")]
    [InlineData("windows.logon", "failed", "low")]
    [InlineData("file.integrity", "baseline", "info")]
    public void SeverityGradesSimulationsFirstThenTheStatus(string kind, string status, string severity)
        => Assert.Equal(severity, Protocol.Severity(new(Guid.NewGuid(), DateTimeOffset.UtcNow, kind, status, "x")));

    [Fact]
    public void SecretValidWantsSixtyFourHexCharacters()
    {
        // Mixed case is accepted here: 32 lowercase plus 32 uppercase hex digits make 64.
        Assert.True(Protocol.SecretValid(new string('a', 32) + new string('F', 32)));
        Assert.False(Protocol.SecretValid(new string('a', 63)));
        // This string has the right length of 64, so only the non-hex 'g' can cause the refusal.
        Assert.False(Protocol.SecretValid(new string('a', 63) + "g"));
        // Null is pinned to throw NullReferenceException rather than return false.
        Assert.Throws<NullReferenceException>(() => Protocol.SecretValid(null!));
    }

    [Fact]
    public void TelemetryValidRefusesWhatBreaksTheContract()
    {
        var now = DateTimeOffset.UtcNow;
        // Memory is 100 total with 50 available, and the disk is 100 with 10 free. Cases below
        // push each figure past its total to trip the check.
        var resources = new ResourceSnapshot(now, "complete", "Windows", "10.0", "19045", "X64", "CPU", 10, 4, 5, 100, 50, [new("C:\\", 100, 10)]);
        var software = new SoftwareSnapshot(now, "complete", false, [new("App", "1.0", "Maker", "machine")]);
        var network = new NetworkSnapshot(now, "complete", false, [new(4, "svc", "10.0.0.1", 50000, "::1", 443)], new(2, [new("eth0", null, 1, 2)]));
        var updates = new UpdateSnapshot(now, "partial", 1, 2, false, "local-cache");
        // Every accepted report is version 1 with exactly one snapshot set.
        foreach (var report in new TelemetryReport[] { new(1, resources), new(1, Software: software), new(1, Network: network), new(1, Updates: updates) })
            Assert.True(TelemetryProtocol.Valid(report, now));
        // Each row breaks one rule: version 2, no snapshot, two snapshots, a two-day-old capture,
        // a newline in a name, duplicate disk roots differing only in case, port 0, a non-address
        // host, or an unknown scope.
        foreach (var report in new TelemetryReport[]
        {
            new(2, resources), new(1), new(1, resources, software),
            new(1, resources with { CapturedAt = now.AddDays(-2) }),
            new(1, resources with { OsName = "Windows\n" }),
            new(1, resources with { MemoryAvailableBytes = 101 }),
            new(1, resources with { Disks = [new("C:\\", 100, 10), new("c:\\", 100, 10)] }),
            new(1, resources with { Disks = [new("C:\\", 100, 101)] }),
            new(1, Software: software with { Truncated = true }),
            new(1, Software: software with { Programs = [new("App", null, null, "global")] }),
            new(1, Network: network with { Connections = [new(4, "svc", "10.0.0.1", 0, "::1", 443)] }),
            new(1, Network: network with { Connections = [new(4, "svc", "host", 50000, "::1", 443)] }),
            new(1, Network: network with { Traffic = new(0.5, []) }),
            new(1, Updates: updates with { Scope = "online" }),
        })
            Assert.False(TelemetryProtocol.Valid(report, now));
        // Kind and CapturedAt take the name and timestamp of whichever snapshot is present.
        Assert.Equal(("network", now), (TelemetryProtocol.Kind(new(1, Network: network)), TelemetryProtocol.CapturedAt(new(1, Network: network))));
        Assert.Equal(("updates", now), (TelemetryProtocol.Kind(new(1, Updates: updates)), TelemetryProtocol.CapturedAt(new(1, Updates: updates))));
    }
}
