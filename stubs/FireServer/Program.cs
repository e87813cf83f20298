// Stand-in for the FIRE server (https://service.example), which can't be had here. It keeps its
// state in memory and makes every value per request. It serves what FireNative calls under /fire/
// and, under /device/, the least of a trusted device's side: pending requests and their codes, and
// a page per request to approve or deny it.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using QRCoder;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var settings = app.Configuration;
string origin = settings["PublicOrigin"] ?? "https://service.example";
var requestLifetime = TimeSpan.FromSeconds(settings.GetValue("RequestLifetime", 300));
var sessionLifetime = TimeSpan.FromSeconds(settings.GetValue("SessionLifetime", 3600));
string dns = settings["Dns"] ?? "67.67.67.1", publicIp = settings["PublicIp"] ?? "127.0.0.1";
string endpoint = new Uri(origin).Host + ":" + settings.GetValue("WireGuardPort", 51820);
string serverKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
var requests = new ConcurrentDictionary<string, AccessRequest>();
var addresses = new ConcurrentDictionary<int, string>();

string Random64(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
bool Same(string a, string b) => a != null && b != null && CryptographicOperations.FixedTimeEquals(Text(a), Text(b));
byte[] Text(string value) => System.Text.Encoding.UTF8.GetBytes(value);
async Task<Dictionary<string, string>> Body(HttpRequest request)
{
    try { return await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(request.Body) ?? new(); }
    catch (JsonException) { return new(); }
}

app.MapPost("/fire/request", () =>
{
    var request = new AccessRequest(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
        new string(Enumerable.Range(0, 6).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[RandomNumberGenerator.GetInt32(32)]).ToArray()));
    requests[request.Id] = request;
    _ = Task.Delay(requestLifetime).ContinueWith(_ => request.Move("expired", "pending", "viewed"));
    byte[] png = new PngByteQRCode(new QRCodeGenerator().CreateQrCode(origin + "/device/" + request.Id, QRCodeGenerator.ECCLevel.M)).GetGraphic(8);
    return Results.Json(new { id = request.Id, code = request.Code, qr = "data:image/png;base64," + Convert.ToBase64String(png) });
});

app.MapGet("/fire/events/{id}", async (string id, HttpContext context) =>
{
    if (!requests.TryGetValue(id, out var request)) { context.Response.StatusCode = 404; return; }
    context.Response.ContentType = "text/event-stream";
    // The current status unless pending, then each change, with a comment line after 15 s of
    // silence; a final status ends the stream.
    for (int sent = Math.Max(1, request.History.Count - 1); !context.RequestAborted.IsCancellationRequested;)
    {
        Task changed = request.Changed;
        foreach (string status in request.StatusesFrom(sent))
        {
            await context.Response.WriteAsync("data: {\"status\":\"" + status + "\"}\n\n");
            sent++;
            if (AccessRequest.Final(status)) { await context.Response.Body.FlushAsync(); return; }
        }
        await context.Response.Body.FlushAsync();
        if (await Task.WhenAny(changed, Task.Delay(15000, context.RequestAborted)) != changed)
            await context.Response.WriteAsync(": keep-alive\n\n");
    }
});

app.MapPost("/fire/app/enrollment/{id}", (string id) =>
{
    if (!requests.TryGetValue(id, out var request)) return Results.NotFound();
    lock (request)
    {
        if (request.Status != "approved" || request.Session != null) return Results.Conflict();
        request.EnrollmentToken = Random64(32);
        return Results.Json(new { token = request.EnrollmentToken });
    }
});

app.MapPost("/fire/enroll/{id}", async (string id, HttpRequest http) =>
{
    var body = await Body(http);
    if (!requests.TryGetValue(id, out var request)) return Results.NotFound();
    body.TryGetValue("publicKey", out string publicKey);
    byte[] key = null;
    try { key = Convert.FromBase64String(publicKey ?? ""); } catch (FormatException) { }
    if (key == null || key.Length != 32) return Results.BadRequest();
    lock (request)
    {
        if (request.Status != "approved" || request.Session != null || !body.TryGetValue("token", out string token) || !Same(token, request.EnrollmentToken))
            return Results.StatusCode(403);
        int host = Enumerable.Range(128, 127).FirstOrDefault(h => addresses.TryAdd(h, id));
        if (host == 0) return Results.StatusCode(503);
        request.Session = new Session(Random64(32), host, publicKey);
        return Results.Json(new
        {
            revokeToken = request.Session.RevokeToken, address = "67.67.67." + host, dns, publicIp, endpoint,
            serverPublicKey = serverKey, expiresAt = DateTimeOffset.UtcNow.Add(sessionLifetime).ToUnixTimeSeconds()
        });
    }
});

app.MapPost("/fire/revoke/{id}", async (string id, HttpRequest http) =>
{
    var body = await Body(http);
    if (!requests.TryGetValue(id, out var request)) return Results.NotFound();
    lock (request)
    {
        if (request.Session == null) return Results.NotFound();
        if (!body.TryGetValue("token", out string token) || !Same(token, request.Session.RevokeToken)) return Results.StatusCode(403);
        addresses.TryRemove(request.Session.Host, out _);
        request.Session = null;
    }
    request.Move("revoked", "approved");
    return Results.Json(new { status = "revoked" });
});

app.MapGet("/device", () => Page("Pending requests", string.Concat(requests.Values
    .Where(r => r.Status == "pending" || r.Status == "viewed")
    .Select(r => "<p><a href=\"/device/" + r.Id + "\">" + r.Code + "</a></p>"))));

app.MapGet("/device/{id}", (string id) =>
{
    if (!requests.TryGetValue(id, out var request)) return Results.NotFound();
    request.Move("viewed", "pending");
    return Page("Request " + request.Code, "<p>Status: " + request.Status + "</p>" +
        "<form method=\"post\" action=\"/device/" + id + "/approve\"><button>Approve</button></form>" +
        "<form method=\"post\" action=\"/device/" + id + "/deny\"><button>Deny</button></form>");
});

app.MapPost("/device/{id}/{answer:regex(^(approve|deny)$)}", (string id, string answer) =>
{
    if (!requests.TryGetValue(id, out var request)) return Results.NotFound();
    string status = answer == "approve" ? "approved" : "denied";
    if (!request.Move(status, "pending", "viewed")) return Results.Conflict();
    return Page("Request " + request.Code, "<p>Status: " + status + "</p>");
});

app.Run();

IResult Page(string title, string body) => Results.Content("<!doctype html><title>" + WebUtility.HtmlEncode(title) +
    "</title><h1>" + WebUtility.HtmlEncode(title) + "</h1>" + body, "text/html; charset=utf-8");

sealed record Session(string RevokeToken, int Host, string PublicKey);

sealed class AccessRequest(string id, string code)
{
    TaskCompletionSource changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public string Id { get; } = id;
    public string Code { get; } = code;
    public string EnrollmentToken;
    public Session Session;
    public List<string> History { get; } = new() { "pending" };
    public string Status { get { lock (this) return History[^1]; } }
    public Task Changed { get { lock (this) return changed.Task; } }
    public List<string> StatusesFrom(int index) { lock (this) return History.Skip(index).ToList(); }
    public static bool Final(string status) => status is "approved" or "denied" or "expired" or "revoked";

    /// <summary>Moves to status only from one of the given ones; the change wakes every watcher.</summary>
    public bool Move(string status, params string[] from)
    {
        TaskCompletionSource done;
        lock (this)
        {
            if (!from.Contains(History[^1])) return false;
            History.Add(status);
            done = changed;
            changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        done.SetResult();
        return true;
    }
}
