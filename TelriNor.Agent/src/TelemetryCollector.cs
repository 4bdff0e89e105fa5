/*
 * Samples resource, network and, less often, software inventory roughly once a minute and posts
 * each as a separate telemetry report to the configured server over a bearer-authenticated HTTP
 * client. Reports pass through SerializeBounded, which shrinks list contents until the JSON fits
 * the transport limit. A 404 or 405 reply pauses collection for six hours; any other refusal skips
 * the rest of that cycle's reports.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TelriNor.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelriNor.Agent;

public sealed class TelemetryCollector : BackgroundService
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private ILogger<TelemetryCollector> log;
    public const int MaxSerializedBytes = 120 * 1024;
    readonly WindowsInventory inventory = new();
    public TelemetryCollector(ILogger<TelemetryCollector> log) { this.log = log; }
    /// <summary>
    /// Validation runs once on the input, then each pass drops the last 32 programs, and only once
    /// the program list is empty the last 16 connections, marking the trimmed section truncated and
    /// partial. For example, 100 programs over the limit go to 68, 36, 4, then 0 before connections
    /// are touched; if both lists are empty and the JSON still exceeds 120 KiB, it throws.
    /// </summary>
    public static byte[] SerializeBounded(TelemetryReport report)
    {
        if (!TelemetryProtocol.Valid(report, DateTimeOffset.UtcNow)) throw new InvalidDataException("Invalid telemetry snapshot.");
        while (true)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(report, Json);
            if (json.Length <= MaxSerializedBytes) return json;
            if (report.Software is { Programs.Count: > 0 } software)
            {
                report = report with { Software = software with { Programs = software.Programs.Take(Math.Max(0, software.Programs.Count - 32)).ToList(), Truncated = true, State = "partial" } };
                continue;
            }
            if (report.Network is { Connections.Count: > 0 } network)
                report = report with { Network = network with { Connections = network.Connections.Take(Math.Max(0, network.Connections.Count - 16)).ToList(), Truncated = true, State = "partial" } };
            else throw new InvalidDataException("Telemetry exceeds the transport limit.");
        }
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var config = AgentState.Config();
        using var http = AgentState.Client(config.Server);
        http.Timeout = TimeSpan.FromSeconds(10);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AgentState.Credential());
        var softwareSent = DateTimeOffset.MinValue;
        var softwareAttempt = DateTimeOffset.MinValue;
        var unsupportedUntil = DateTimeOffset.MinValue;
        // Initial jitter of 1 to 9 whole seconds, since the upper bound of Next is exclusive.
        await Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(1, 10)), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (DateTimeOffset.UtcNow >= unsupportedUntil)
                {
                    SoftwareSnapshot? software = null;
                    ResourceSnapshot resources;
                    NetworkSnapshot network;
                    using (var budget = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
                    {
                        // One 5-second budget covers all three inventory reads.
                        budget.CancelAfter(TimeSpan.FromSeconds(5));
                        resources = inventory.Resources(budget.Token);
                        network = inventory.Network(budget.Token);
                        // Software is collected only six hours after the last successful send and
                        // at most once per 15 minutes of attempts, so a failed send or an
                        // unavailable result is retried after 15 minutes.
                        if (DateTimeOffset.UtcNow - softwareSent >= TimeSpan.FromHours(6)
                            && DateTimeOffset.UtcNow - softwareAttempt >= TimeSpan.FromMinutes(15))
                        {
                            softwareAttempt = DateTimeOffset.UtcNow;
                            software = inventory.Software(budget.Token);
                        }
                    }
                    // Returns false for any non-success status; serialization and transport
                    // exceptions propagate to the outer catch.
                    async Task<bool> Submit(TelemetryReport report)
                    {
                        var content = new ByteArrayContent(SerializeBounded(report));
                        try
                        {
                            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/agent/telemetry") { Content = content };
                            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stoppingToken);
                            if (response.IsSuccessStatusCode) return true;
                            if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.MethodNotAllowed)
                            {
                                // Until this time the whole cycle is skipped, including the
                                // inventory reads, not just the send.
                                unsupportedUntil = DateTimeOffset.UtcNow.AddHours(6);
                                log.LogWarning("A central ainda não suporta este inventário. Nova verificação dentro de seis horas; a comunicação de segurança mantém-se.");
                            }
                            else log.LogWarning("Inventário não confirmado pela central: HTTP {Status}. Será recolhida uma nova observação num ciclo posterior.", (int)response.StatusCode);
                            return false;
                        }
                        finally { content.Dispose(); }
                    }
                    // The three reports go in a fixed order; a refused one skips the rest, and
                    // continue still runs the finally delay.
                    if (!await Submit(new(TelemetryProtocol.Version, resources, null, null, null))) continue;
                    if (!await Submit(new(TelemetryProtocol.Version, null, null, network, null))) continue;
                    if (software is not null && await Submit(new(TelemetryProtocol.Version, null, software, null, null)))
                    {
                        if (software.State != "unavailable") softwareSent = DateTimeOffset.UtcNow;
                    }
                    software = null;
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException or JsonException
                or UnauthorizedAccessException or InvalidOperationException)
            {
                // An HttpClient timeout arrives as TaskCanceledException while the stopping token
                // is still live, so it is logged here instead of ending the loop.
                log.LogWarning("Inventário indisponível neste ciclo. Não foram guardados conteúdos ou destinos em registos de diagnóstico.");
            }
            finally
            {
                // Every cycle, including skipped or failed ones, waits 60 to 69 seconds.
                if (!stoppingToken.IsCancellationRequested)
                    await Task.Delay(TimeSpan.FromSeconds(60 + Random.Shared.Next(10)), stoppingToken);
            }
        }
    }
}
