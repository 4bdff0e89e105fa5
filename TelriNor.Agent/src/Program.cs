/*
 * Runs as a Windows agent with three one-shot modes and a long-running service mode. The
 * `--collect-update-status` mode prints a probe and exits. The `--enroll-file` mode reads a setup
 * file, registers a locally generated random credential with the server, and stores the
 * DPAPI-protected credential and an `agent.json` config under the shared state folder. The
 * `--simulate` mode queues one test event and exits. Otherwise the agent requires that config and
 * hosts several services. `Outbox` is a lock-guarded, file-per-event queue filled with `Add`, read
 * with `Take` and cleared with `Confirm`. `FileMonitor` hashes up to 16 files and queues integrity
 * events only when a file's recorded value changes.
 */
using TelriNor.Agent;
using TelriNor.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Net.Http.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

// This check comes before the state folder is created, so this mode returns without creating it.
if (args.Length == 1 && args[0] == "--collect-update-status") { WindowsUpdateProbe.RunToConsole(); return; }

Directory.CreateDirectory(AgentState.Root);
if (args.Length == 2 && args[0] == "--enroll-file")
{
    // The `finally` below deletes this file whether enrollment succeeds or throws, so the
    // enrollment code it holds is not left on disk.
    var file = Path.GetFullPath(args[1]);
    try
    {
        var request = JsonSerializer.Deserialize<SetupRequest>(File.ReadAllText(file)) ?? throw new InvalidOperationException("Pedido inválido.");
        // The existence of `agent.json` marks a finished enrollment, so a second enrollment is
        // refused until it is removed.
        if (File.Exists(Path.Combine(AgentState.Root, "agent.json"))) throw new InvalidOperationException("Este agente já está associado. Revogue o equipamento antigo antes de o voltar a associar.");
        // The `SecurityIdentifier` constructor throws on a malformed SID, so a bad setup file
        // fails before any network call.
        var sid = new SecurityIdentifier(request.MailUserSid);
        using var http = AgentState.Client(request.Server);
        // 32 random bytes become 64 uppercase hex characters, which are sent once here and then
        // kept only in protected form.
        var credential = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        using var response = await http.PostAsJsonAsync("/api/agent/enroll", new EnrollmentRequest(request.Code, request.DeviceName, AgentState.Version, credential));
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Associação recusada: HTTP {(int)response.StatusCode}. Confirme o código e o certificado HTTPS.");
        var result = await response.Content.ReadFromJsonAsync<EnrollmentResponse>() ?? throw new InvalidOperationException("Resposta inválida.");
        // `agent.json` is written after the credential, so a failure while saving the credential
        // leaves no config and enrollment can be rerun.
        AgentState.SaveCredential(credential);
        File.WriteAllText(Path.Combine(AgentState.Root, "agent.json"), JsonSerializer.Serialize(new AgentConfig(request.Server, result.DeviceId, request.DeviceName, request.MailUserSid)));
        Console.WriteLine("Equipamento associado. A credencial foi protegida neste computador.");
    }
    finally { File.Delete(file); }
    return;
}

// Simulation is handled before the config check, so it works on an agent that is not yet enrolled.
if (args.Contains("--simulate"))
{
    var simulationOutbox = new Outbox(Path.Combine(AgentState.Root, "outbox"));
    if (!simulationOutbox.Add(new AgentEvent(Guid.NewGuid(), DateTimeOffset.UtcNow, "agent.test", "simulation", "simulation"))) throw new InvalidOperationException("Fila cheia.");
    Console.WriteLine("Evento de simulação colocado na fila. Não representa uma ameaça real.");
    return;
}
if (!File.Exists(Path.Combine(AgentState.Root, "agent.json"))) throw new InvalidOperationException("Associe o agente através do instalador antes de o iniciar.");
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "TelriNorAgent");
// A single `Outbox` instance is registered, so every service that resolves it shares one lock and
// one folder.
builder.Services.AddSingleton(new Outbox(Path.Combine(AgentState.Root, "outbox")));
builder.Services.AddHostedService<Worker>();
builder.Services.AddHostedService<SecurityCollector>();
builder.Services.AddHostedService<TelemetryCollector>();
builder.Services.AddHostedService<WindowsUpdateCollector>();
await builder.Build().RunAsync();

namespace TelriNor.Agent
{
    public sealed record AgentConfig(string Server, Guid DeviceId, string DeviceName, string MailUserSid);
public sealed record SetupRequest(string Server, string Code, string DeviceName, string MailUserSid);
public static class AgentState
{
    public const string Version = "0.3.0";
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelriNorAgent");
    public static HttpClient Client(string server)
    {
        if (!Uri.TryCreate(server, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/") throw new InvalidOperationException("Indique a origem HTTPS do servidor, sem caminho, credenciais ou parâmetros.");
        // With redirects disabled, a 3xx response is returned to the caller instead of being
        // followed to another address.
        return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(25) };
    }
    /// <summary>
    /// LocalMachine scope lets any account on this computer decrypt the credential, including the
    /// service account, so on Windows the file is created readable only by SYSTEM, LocalService and
    /// the administrators.
    /// </summary>
    public static void SaveCredential(string credential)
    {
        // No extra entropy is used, so any process on the machine that can read the file can
        // unprotect it.
        var path = Path.Combine(Root, "credential.bin"); var data = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(credential), null, DataProtectionScope.LocalMachine);
        if (!OperatingSystem.IsWindows()) { File.WriteAllBytes(path, data); return; }
        // The `P` flag marks the DACL as protected, so permissions inherited from the parent
        // folder do not apply. Only SY, BA and LS get full access.
        var security = new FileSecurity(); security.SetSecurityDescriptorSddlForm("D:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FA;;;LS)");
        // The ACL is applied only to a file created here, so an older file is removed first.
        File.Delete(path);
        // `CreateNew` throws if a file reappears between the delete and this call, rather than
        // writing into a file with other permissions.
        using var file = new FileInfo(path).Create(FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, security); file.Write(data);
    }
    /// <summary>
    /// This reverses `SaveCredential` and throws if enrollment never stored a credential.
    /// </summary>
    public static string Credential() => System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Root, "credential.bin")), null, DataProtectionScope.LocalMachine));
    public static AgentConfig Config() => JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(Path.Combine(Root, "agent.json")))!;
}
/// <summary>
/// Each event is stored as `&lt;EventId in N format&gt;.json`, which is 32 hex digits without
/// hyphens, so the id alone locates the file for `Confirm`.
/// </summary>
public sealed class Outbox(string root)
{
    private readonly string _root = Directory.CreateDirectory(root).FullName; private readonly object _gate = new();
    public bool Add(AgentEvent item)
    {
        if (!Protocol.Valid(item)) return false;
        lock (_gate)
        {
            var path = Path.Combine(_root, item.EventId.ToString("N") + ".json");
            // Re-adding the same id succeeds only if the content is identical, so a retried add is
            // harmless while a conflicting reuse of the id returns false.
            if (File.Exists(path)) return File.ReadAllText(path) == JsonSerializer.Serialize(item);
            // `Take(5000)` stops enumeration early, so counting costs at most 5000 entries once
            // the queue is full.
            if (Directory.EnumerateFiles(_root, "*.json").Take(5000).Count() >= 5000) return false;
            // Writing to a `.tmp` file and then moving it ensures `Take` never reads a
            // half-written `.json` file.
            var temp = path + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(item)); File.Move(temp, path, true); return true;
        }
    }
    public List<AgentEvent> Take()
    {
        lock (_gate)
        {
            var items = new List<AgentEvent>();
            // The oldest files by last write time are returned first.
            foreach (var file in Directory.EnumerateFiles(_root, "*.json").OrderBy(File.GetLastWriteTimeUtc))
            {
                try
                {
                    var item = JsonSerializer.Deserialize<AgentEvent>(File.ReadAllText(file));
                    // Unparsable or invalid files are renamed with an `.invalid` suffix, so the
                    // `*.json` scan skips them on later calls instead of failing again.
                    if (item is null || !Protocol.Valid(item)) { File.Move(file, file + ".invalid", true); continue; }
                    // Events older than 29 days are deleted without being returned.
                    if (item.OccurredAt < DateTimeOffset.UtcNow.AddDays(-29)) { File.Delete(file); continue; }
                    // Returned files stay on disk until `Confirm` deletes them, so a failed send
                    // is simply retried on the next `Take`.
                    items.Add(item); if (items.Count >= Protocol.MaxBatch) break;
                }
                catch (JsonException) { File.Move(file, file + ".invalid", true); }
            }
            return items;
        }
    }
    public void Confirm(IEnumerable<Guid> ids)
    {
        // `File.Delete` does nothing for a missing file, so confirming an id twice is harmless.
        lock (_gate) foreach (var id in ids) File.Delete(Path.Combine(_root, id.ToString("N") + ".json"));
    }
}
public sealed record CollectorOptions(bool WindowsEvents = false, string[]? Files = null);
public sealed class FileMonitor(string statePath, Outbox outbox)
{
    /// <summary>
    /// This is 2,097,152 bytes.
    /// </summary>
    public const long MaxBytes = 2 * 1024 * 1024;
    public static bool Allowed(string path)
    {
        // The colon check from index 2 rejects stream paths such as `C:\a.txt:s`, while the drive
        // letter colon at index 1 is allowed.
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\") || path.IndexOf(':', 2) >= 0) return false;
        var drive = new DriveInfo(Path.GetPathRoot(path)!); if (drive.DriveType != DriveType.Fixed) return false;
        var current = Path.GetFullPath(path);
        // This walks from the path up to the drive root, rejecting the path if any existing
        // component is a reparse point such as a symlink or junction. `GetDirectoryName` returns
        // null at the root, which ends the loop.
        while (!string.IsNullOrEmpty(current)) { if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false; current = Path.GetDirectoryName(current) ?? ""; }
        return true;
    }
    public async Task Scan(IEnumerable<string> paths, CancellationToken ct)
    {
        // A missing state file, or one larger than 64 KiB, counts as empty, so every path is
        // reported as a baseline again.
        var old = File.Exists(statePath) && new FileInfo(statePath).Length <= 65536 ? JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(statePath, ct)) ?? new() : new Dictionary<string, string>();
        var next = new Dictionary<string, string>();
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase).Take(16)) {
            ct.ThrowIfCancellationRequested();
            string value; try { if (!Allowed(path)) value = "unknown"; else if (!File.Exists(path)) value = "missing"; else {
                await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 8192, true); if (file.Length > MaxBytes) value = "unknown"; else {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer = new byte[8192]; long total = 0; int read;
                // Bytes are counted during the read as well, because the file can grow after its
                // length was checked.
                while ((read = await file.ReadAsync(buffer, ct)) > 0) { total += read; if (total > MaxBytes) break; hash.AppendData(buffer, 0, read); }
                value = total > MaxBytes ? "unknown" : Convert.ToHexString(hash.GetHashAndReset());
            } }
            } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { value = "unknown"; }
            old.TryGetValue(path, out var previous); if (previous != value) {
                // For example, no previous value with a hash gives "baseline", an old hash with a
                // new hash gives "changed", and an "unknown" or "missing" value uses that word as
                // the type.
                var type = value is "unknown" or "missing" ? value : previous is null ? "baseline" : "changed";
                // If the queue refuses the event, the old value is kept, or a new path is left
                // out, so the change is detected and reported again on the next scan.
                if (!outbox.Add(new AgentEvent(Guid.NewGuid(), DateTimeOffset.UtcNow, "file.integrity", type, "file-monitor"))) { if (previous is null) continue; next[path] = previous; continue; }
            }
            next[path] = value;
        }
        // Paths not scanned in this call are dropped from the state. The state is written through
        // a temp file so a partial write never replaces it.
        await File.WriteAllTextAsync(statePath + ".tmp", JsonSerializer.Serialize(next), ct); File.Move(statePath + ".tmp", statePath, true);
    }
}
}
