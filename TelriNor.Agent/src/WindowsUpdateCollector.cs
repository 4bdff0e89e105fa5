using System.Net.Http.Headers;
using TelriNor.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelriNor.Agent;

/// <summary>
/// Sends the update status that WindowsUpdateProbe reads in a child process of the agent.
/// </summary>
public sealed class WindowsUpdateCollector(ILogger<WindowsUpdateCollector> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var config = AgentState.Config();
        using var http = AgentState.Client(config.Server);
        http.Timeout = TimeSpan.FromSeconds(10);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AgentState.Credential());
        // A random start delay of 1 to 9 seconds, as for the inventory.
        await Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(1, 10)), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            // As for software inventory: six hours after an accepted report, 15 minutes after a
            // refusal or a failure.
            var next = TimeSpan.FromMinutes(15);
            try
            {
                var snapshot = await WindowsUpdateProbe.ReadIsolatedAsync(Environment.ProcessPath!, stoppingToken);
                using var content = new ByteArrayContent(TelemetryCollector.SerializeBounded(new TelemetryReport(TelemetryProtocol.Version, Updates: snapshot)));
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                using var response = await http.PostAsync("/api/agent/telemetry", content, stoppingToken);
                if (response.IsSuccessStatusCode) next = TimeSpan.FromHours(6);
                else log.LogWarning("Estado das atualizações não confirmado pela central: HTTP {Status}. Nova tentativa dentro de 15 minutos.", (int)response.StatusCode);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException or InvalidOperationException)
            {
                log.LogWarning("Estado das atualizações indisponível neste ciclo. Nova tentativa dentro de 15 minutos.");
            }
            await Task.Delay(next, stoppingToken);
        }
    }
}
