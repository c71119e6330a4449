// Stand-in for the library's Laravel server, which is outside code: the device API that the agent
// and the kiosk call, with its state in memory, seeded from serverdata.json (or --DataFile=path).
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

string dataFile = app.Configuration["DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "serverdata.json");
var state = JsonSerializer.Deserialize<ServerState>(File.ReadAllText(dataFile), ServerState.FileOptions)!;
long nextCommandId = 1;
foreach (var command in state.Commands.Values.SelectMany(list => list)) command.Id = nextCommandId++;
var sessions = new List<Session>();
var gate = new object();

static IResult NotPaired() =>
    Results.Json(new { code = "device_not_paired", message = "This device is not paired with the library server." }, statusCode: 401);

Device? ByToken(HttpRequest request)
{
    string token = request.Headers["X-Device-Token"].ToString();
    return token.Length == 0 ? null : state.Devices.FirstOrDefault(d => d.Token == token);
}

// Kiosk calls name the PC by its uid; only a paired PC is served.
Device? ByUid(HttpRequest request)
{
    string uid = request.Headers["X-Device-Uid"].ToString();
    return state.Devices.FirstOrDefault(d => d.Token != null && string.Equals(d.Uid, uid, StringComparison.OrdinalIgnoreCase));
}

app.MapGet("/login", () => Results.Content("<!doctype html><title>Library login</title><h1>Library login</h1>", "text/html"));

app.MapPost("/api/device/activate", (ActivateRequest body) =>
{
    lock (gate)
    {
        Device? device = state.Devices.FirstOrDefault(d =>
            string.Equals(d.Uid, body.DeviceUid?.Trim(), StringComparison.OrdinalIgnoreCase)
            && d.PairingCode.Length > 0 && d.PairingCode == body.PairingCode?.Trim());
        if (device is null)
            return Results.Json(new { code = "invalid_pairing_code", message = "The device name or pairing code is not valid." }, statusCode: 422);
        device.PairingCode = ""; // a code pairs once
        device.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        return Results.Ok(new { token = device.Token });
    }
});

app.MapPost("/api/device/unpair", (HttpRequest request) =>
{
    lock (gate)
    {
        if (ByToken(request) is not { } device) return NotPaired();
        device.Token = null;
        device.PairingCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        return Results.Ok(new { pairing_code = device.PairingCode });
    }
});

app.MapGet("/api/device/config", (HttpRequest request) =>
{
    lock (gate)
    {
        if (ByToken(request) is null) return NotPaired();
        return Results.Ok(new { version = state.ConfigVersion, config = state.Config });
    }
});

app.MapPost("/api/device/scan", (HttpRequest request, ScanRequest body) =>
{
    lock (gate)
    {
        if (ByUid(request) is not { } device) return NotPaired();
        Student? student = state.Students.FirstOrDefault(s => string.Equals(s.CardId, body.CardId?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (student is null)
            return Results.Ok(new { allowed = false, code = "card_not_registered", reason = "This card is not registered.", hint = "Ask the library staff to register your ID card." });
        if (sessions.FirstOrDefault(s => s.CardId == student.CardId) is { } open)
            return Results.Ok(new { allowed = false, code = "session_limit_reached", reason = $"You already have a session open on {open.DeviceUid}.", hint = "End that session first." });
        var session = new Session(Guid.NewGuid().ToString("N"), student.CardId, device.Uid);
        sessions.Add(session);
        return Results.Ok(new { allowed = true, session_id = session.Id, student });
    }
});

app.MapPost("/api/device/sessions/{id}/end", (HttpRequest request, string id) =>
{
    lock (gate)
    {
        if (ByUid(request) is null) return NotPaired();
        if (sessions.RemoveAll(s => s.Id == id) == 0) return Results.NotFound(new { message = "No open session with this id." });
        return Results.Ok(new { ok = true });
    }
});

app.MapGet("/api/device/commands", (HttpRequest request) =>
{
    lock (gate)
    {
        if (ByUid(request) is not { } device) return NotPaired();
        string? key = state.Commands.Keys.FirstOrDefault(k => string.Equals(k, device.Uid, StringComparison.OrdinalIgnoreCase));
        List<Command> pending = key is null ? new() : state.Commands[key];
        if (key is not null) state.Commands.Remove(key); // each command is handed out once
        return Results.Ok(new { commands = pending });
    }
});

app.Run();

sealed class ServerState
{
    public static readonly JsonSerializerOptions FileOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    public string ConfigVersion { get; set; } = "1";
    public DeviceConfig Config { get; set; } = new();
    public List<Device> Devices { get; set; } = new();
    public List<Student> Students { get; set; } = new();
    public Dictionary<string, List<Command>> Commands { get; set; } = new();
}

sealed class DeviceConfig
{
    public int NoPresenceTimeoutSeconds { get; set; }
    public int InactivityWarningSeconds { get; set; }
    public int ShutdownGraceSeconds { get; set; }
    public bool DisableTaskManager { get; set; }
    public string AdminPin { get; set; } = "";
}

sealed class Device
{
    public string Uid { get; set; } = "";
    public string PairingCode { get; set; } = "";
    public string? Token { get; set; }
}

sealed class Student
{
    public string CardId { get; set; } = "";
    public string StudentNumber { get; set; } = "";
    public string LastName { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string MiddleName { get; set; } = "";
    public string Course { get; set; } = "";
}

sealed class Command
{
    public long Id { get; set; }
    public string Type { get; set; } = "";
    public string Message { get; set; } = "";
}

sealed record Session(string Id, string CardId, string DeviceUid);
sealed record ActivateRequest(string? DeviceUid, string? PairingCode);
sealed record ScanRequest(string? CardId);
