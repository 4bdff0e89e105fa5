/*
 * Runs a background loop that, about once a minute, queues security-health readings into the
 * outbox, posts what the outbox returns from Take to the server, and records the outcome in a
 * status file. A second task started alongside it serves a named pipe, reads one
 * newline-terminated JSON event per connection, and adds the event to the same outbox when it
 * passes checks. The outbox is the only state the two tasks share, and Confirm is called only with
 * IDs that the server's receipt lists as accepted. Stopping the service cancels the loop's delay
 * and then the pipe task, which is awaited before ExecuteAsync returns.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelriNor.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelriNor.Agent;

/// <summary>
/// Reports Windows Security Center health and mail-analysis events received over
/// a local named pipe, sending queued events to the server until they are confirmed.
/// </summary>
public sealed class Worker(ILogger<Worker> log, Outbox outbox) : BackgroundService
{
    [DllImport("wscapi.dll", EntryPoint = "WscGetSecurityProviderHealth")]
    private static extern int WscGetSecurityProviderHealth(uint providers, out int health);

    /// <summary>
    /// Maps the native result to a label: a nonzero return code or a missing DLL gives "unknown",
    /// and a health value of 0 gives "active". Values 2 and 3 give "attention", and any other value
    /// gives "unknown".
    /// </summary>
    private static string Health(uint provider)
    {
        try
        {
            if (WscGetSecurityProviderHealth(provider, out var health) != 0) return "unknown";
            return health switch
            {
                0 => "active",
                2 or 3 => "attention",
                _ => "unknown"
            };
        }
        catch (DllNotFoundException)
        {
            return "unknown";
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var config = AgentState.Config();
        using var http = AgentState.Client(config.Server);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AgentState.Credential());
        // The linked source lets the finally block stop the listener on any exit from the loop,
        // not only when the host stops.
        using var pipeLifetime = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        var pipe = Listen(config.MailUserSid, pipeLifetime.Token);
        var previous = new Dictionary<string, string>();
        // MinValue makes the six-hour test true on the first pass, so both readings are queued at
        // startup.
        var lastFull = DateTimeOffset.MinValue;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                foreach (var (kind, value) in new[] { ("antivirus.health", Health(4)), ("firewall.health", Health(1)) })
                {
                    // A reading is queued when it is new, has changed, or six hours have passed
                    // since the last full send. It is recorded as sent only if outbox.Add returns
                    // true, so a rejected add is retried on the next pass.
                    if ((!previous.TryGetValue(kind, out var last) || last != value
                            || DateTimeOffset.UtcNow - lastFull > TimeSpan.FromHours(6))
                        && outbox.Add(new AgentEvent(Guid.NewGuid(), DateTimeOffset.UtcNow, kind, value, "windows-security-center")))
                    {
                        previous[kind] = value;
                    }
                }
                // This is updated after both kinds have been checked, so a full resend includes
                // both readings in the same pass.
                if (DateTimeOffset.UtcNow - lastFull > TimeSpan.FromHours(6))
                    lastFull = DateTimeOffset.UtcNow;

                try
                {
                    var events = outbox.Take();
                    using var response = await http.PostAsJsonAsync("/api/agent/events",
                        new EventBatch(Protocol.Version, AgentState.Version, events), stoppingToken);
                    if (response.IsSuccessStatusCode)
                    {
                        var receipt = await response.Content.ReadFromJsonAsync<BatchReceipt>(stoppingToken);
                        if (receipt is not null)
                            outbox.Confirm(receipt.AcceptedIds.Intersect(events.Select(e => e.EventId)));
                        WriteStatus("connected", events.Count);
                    }
                    else
                    {
                        WriteStatus(response.StatusCode == HttpStatusCode.Unauthorized ? "credential-rejected" : "server-rejected", 0);
                        log.LogWarning("Servidor recusou o lote: HTTP {Status}. Eventos mantidos na fila.", (int)response.StatusCode);
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException)
                {
                    WriteStatus("offline", 0);
                    log.LogWarning("Sem confirmação do servidor. Eventos mantidos na fila.");
                }

                // Waits 60 to 69 seconds, because Next(0, 10) returns 0 through 9. Cancellation
                // throws here and leaves through the finally block.
                await Task.Delay(TimeSpan.FromSeconds(60 + Random.Shared.Next(0, 10)), stoppingToken);
            }
        }
        finally
        {
            pipeLifetime.Cancel();
            // The listener ends with OperationCanceledException after cancellation, which is
            // expected here and swallowed.
            try { await pipe; }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Overwrites status.json on each call. The sent count is nonzero only after a successful post,
    /// and write failures are ignored.
    /// </summary>
    private static void WriteStatus(string state, int sent)
    {
        try
        {
            File.WriteAllText(Path.Combine(AgentState.Root, "status.json"),
                JsonSerializer.Serialize(new { updatedAt = DateTimeOffset.UtcNow, state, sent }));
        }
        catch (IOException) { }
    }

    /// <summary>Named pipe for the mail add-in: reachable only by the service accounts
    /// and the configured mail user.</summary>
    private async Task Listen(string userSid, CancellationToken ct)
    {
        var acl = new PipeSecurity();
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        // An invalid SID string throws here, before any pipe exists, and the exception surfaces
        // when ExecuteAsync awaits the task.
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(userSid),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // With one allowed instance, only a single client is served at a time, and a fresh
                // pipe is created for each connection.
                using var server = NamedPipeServerStreamAcl.Create("TelriNor.Mail.v1", PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, acl);
                await server.WaitForConnectionAsync(ct);
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The three seconds cover both reading the request and writing the reply.
                deadline.CancelAfter(TimeSpan.FromSeconds(3));

                var buffer = new byte[2048];
                var used = 0;
                while (used < buffer.Length)
                {
                    // Reading one byte at a time stops exactly at the newline, so nothing after it
                    // is consumed.
                    var read = await server.ReadAsync(buffer.AsMemory(used, 1), deadline.Token);
                    if (read == 0 || buffer[used] == '\n') break;
                    used++;
                }

                var accepted = false;
                // If all 2048 bytes arrive without a newline, used equals the buffer length, the
                // event is rejected, and the client still receives "REJECTED".
                if (used < buffer.Length)
                {
                    var evt = JsonSerializer.Deserialize<AgentEvent>(buffer.AsSpan(0, used),
                        new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow });
                    // OccurredAt must be less than 29 days in the past and less than five minutes
                    // in the future.
                    accepted = evt is not null
                        && evt.Kind == "mail.analysis"
                        && evt.Source == "teltavan-mail"
                        && evt.OccurredAt > DateTimeOffset.UtcNow.AddDays(-29)
                        && evt.OccurredAt < DateTimeOffset.UtcNow.AddMinutes(5)
                        && outbox.Add(evt);
                }

                await server.WriteAsync(Encoding.ASCII.GetBytes(accepted ? "OK\n" : "REJECTED\n"), deadline.Token);
                // Skips the one-second pause that follows a failed exchange.
                continue;
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or JsonException or UnauthorizedAccessException)
            {
                if (ct.IsCancellationRequested) break;
                log.LogWarning("Ponte Mail indisponível ou pedido recusado.");
            }

            await Task.Delay(1000, ct);
        }
    }
}
