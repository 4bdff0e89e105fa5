// Stands in for the central server, which is not part of this repository: it enrolls agents with a
// one-time code and takes their events and telemetry, applying the contracts' server-side rules.
// Devices are kept in memory only. Start it with
//   dotnet run --project stubs/Central -- --Listen 127.0.0.1:5443 --Code <code> --Certificate /tmp/central.pem
// (an absolute path: dotnet run starts it in its project folder) and start the agent with
// SSL_CERT_FILE set to that certificate file.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using TelriNor.Contracts;

var builder = WebApplication.CreateBuilder(args);
var endpoint = IPEndPoint.Parse(builder.Configuration["Listen"] ?? "127.0.0.1:5443");
if (!IPAddress.IsLoopback(endpoint.Address)) throw new InvalidOperationException("Indique um endereço local (loopback).");
var code = builder.Configuration["Code"] ?? throw new InvalidOperationException("Indique o código de associação com --Code.");
var certificateFile = Path.GetFullPath(builder.Configuration["Certificate"] ?? "central.pem");

// A self-signed certificate for localhost and 127.0.0.1, made at each start; the agent trusts it
// through SSL_CERT_FILE.
using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
names.AddIpAddress(IPAddress.Loopback);
names.AddIpAddress(IPAddress.IPv6Loopback);
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
File.WriteAllText(certificateFile, certificate.ExportCertificatePem());
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(endpoint, listen => listen.UseHttps(certificate)));

builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var devices = new Dictionary<string, (Guid Id, string Name)>(StringComparer.Ordinal);
var codeUsed = false;

(Guid Id, string Name)? Device(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    lock (devices) return header.StartsWith("Bearer ", StringComparison.Ordinal) && devices.TryGetValue(header[7..], out var device) ? device : null;
}

app.MapPost("/api/agent/enroll", (EnrollmentRequest enrollment) =>
{
    if (string.IsNullOrWhiteSpace(enrollment.DeviceName) || enrollment.Credential is null || !Protocol.SecretValid(enrollment.Credential))
        return Results.BadRequest();
    lock (devices)
    {
        // The code is spent only by a successful enrollment.
        if (codeUsed || enrollment.Code != code || devices.ContainsKey(enrollment.Credential)) return Results.StatusCode(StatusCodes.Status403Forbidden);
        codeUsed = true;
        var id = Guid.NewGuid();
        devices[enrollment.Credential] = (id, enrollment.DeviceName);
        Console.WriteLine($"associado {enrollment.DeviceName} {id} agente {enrollment.AgentVersion}");
        return Results.Ok(new EnrollmentResponse(id));
    }
});

app.MapPost("/api/agent/events", async (HttpRequest request) =>
{
    if (Device(request) is not { } device) return Results.Unauthorized();
    EventBatch? batch;
    try { batch = await request.ReadFromJsonAsync<EventBatch>(); }
    catch (JsonException) { return Results.BadRequest(); }
    if (batch is not { SchemaVersion: Protocol.Version, Events.Count: <= Protocol.MaxBatch }) return Results.BadRequest();
    var accepted = new List<Guid>();
    foreach (var e in batch.Events.Where(e => e is not null && Protocol.Valid(e)))
    {
        accepted.Add(e.EventId);
        Console.WriteLine($"evento {device.Name} {device.Id} {e.Kind} {e.Status} {Protocol.Severity(e)}");
    }
    return Results.Ok(new BatchReceipt(accepted));
});

app.MapPost("/api/agent/telemetry", async (HttpRequest request) =>
{
    if (Device(request) is not { } device) return Results.Unauthorized();
    var body = new byte[TelemetryProtocol.MaxBodyBytes + 1];
    int used = 0, read;
    while (used < body.Length && (read = await request.Body.ReadAsync(body.AsMemory(used))) > 0) used += read;
    if (used > TelemetryProtocol.MaxBodyBytes) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
    TelemetryReport? report;
    try { report = JsonSerializer.Deserialize<TelemetryReport>(body.AsSpan(0, used), JsonSerializerOptions.Web); }
    catch (JsonException) { return Results.BadRequest(); }
    if (!TelemetryProtocol.Valid(report, DateTimeOffset.UtcNow)) return Results.BadRequest();
    Console.WriteLine($"telemetria {device.Name} {device.Id} {TelemetryProtocol.Kind(report!)} {TelemetryProtocol.CapturedAt(report!):O} {System.Text.Encoding.UTF8.GetString(body, 0, used)}");
    return Results.Ok();
});

Console.WriteLine($"Central de substituição em https://{endpoint}; certificado em {certificateFile}");
app.Run();
