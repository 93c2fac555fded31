/*
 * Stand-in for the device cloud's v1.1 REST API, so the program can run its jobs on a machine that
 * can't reach the real cloud. It is not the vendor's server: the devices come from devices.json
 * beside it, their state lives in memory, and commands change that state so a later status read
 * shows it. Every request must carry the token in Authorization and a sign made as the program's
 * AuthHelper makes it (Base64 HMAC-SHA256 of token + t + nonce keyed by the secret), else HTTP 401.
 * An unknown device answers statusCode 190. Every reply carries X-Rate-Limit-Remaining and
 * X-Rate-Limit-Limit, counting down by one per call.
 *
 * Start: dotnet run --project stubs/CloudStandIn -- --urls http://127.0.0.1:5080 --token T --secret S
 * (token and secret may also come from SWITCHBOT_TOKEN and SWITCHBOT_SECRET).
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
string token = config["token"] ?? config["SWITCHBOT_TOKEN"] ?? throw new InvalidOperationException("--token or SWITCHBOT_TOKEN is required");
string secret = config["secret"] ?? config["SWITCHBOT_SECRET"] ?? throw new InvalidOperationException("--secret or SWITCHBOT_SECRET is required");
int limit = int.Parse(config["limit"] ?? "10000");
int remaining = limit;

// deviceId -> (list entry without status, current status, is infrared remote)
var devices = new Dictionary<string, (JsonObject Info, JsonObject Status, bool Remote)>();
var file = JsonNode.Parse(File.ReadAllText(config["devices"] ?? Path.Combine(AppContext.BaseDirectory, "devices.json")))!;
foreach (var (listName, remote) in new[] { ("deviceList", false), ("infraredRemoteList", true) })
{
    foreach (var entry in file[listName]!.AsArray().Select(n => n!.AsObject()))
    {
        var status = entry["status"]?.AsObject() ?? new JsonObject();
        entry.Remove("status");
        devices[(string)entry["deviceId"]!] = (entry, status, remote);
    }
}

var app = builder.Build();

app.Use(async (context, next) =>
{
    int left = Math.Max(0, Interlocked.Decrement(ref remaining));
    context.Response.Headers["X-Rate-Limit-Remaining"] = left.ToString();
    context.Response.Headers["X-Rate-Limit-Limit"] = limit.ToString();
    var headers = context.Request.Headers;
    string t = headers["t"].ToString(), nonce = headers["nonce"].ToString();
    using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
    string expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(token + t + nonce)));
    if (headers.Authorization.ToString() != token || headers["sign"].ToString() != expected || t.Length == 0 || nonce.Length == 0)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { message = "Unauthorized" });
        return;
    }
    await next();
});

static IResult Reply(int statusCode, string message, JsonNode? body) => Results.Text(
    new JsonObject { ["statusCode"] = statusCode, ["message"] = message, ["body"] = body ?? new JsonObject() }.ToJsonString(),
    "application/json");

IResult NotFound() => Reply(190, "device not found", null);

app.MapGet("/v1.1/devices", () =>
{
    lock (devices)
    {
        var body = new JsonObject
        {
            ["deviceList"] = new JsonArray(devices.Values.Where(d => !d.Remote).Select(d => (JsonNode)d.Info.DeepClone()).ToArray()),
            ["infraredRemoteList"] = new JsonArray(devices.Values.Where(d => d.Remote).Select(d => (JsonNode)d.Info.DeepClone()).ToArray())
        };
        return Reply(100, "success", body);
    }
});

app.MapGet("/v1.1/devices/{id}/status", (string id) =>
{
    lock (devices)
    {
        if (!devices.TryGetValue(id, out var device)) return NotFound();
        var body = device.Status.DeepClone().AsObject();
        body["deviceId"] = id;
        body["deviceType"] = device.Info["deviceType"]?.DeepClone() ?? device.Info["remoteType"]?.DeepClone();
        return Reply(100, "success", body);
    }
});

app.MapPost("/v1.1/devices/{id}/commands", async (string id, HttpRequest request) =>
{
    var command = (await JsonNode.ParseAsync(request.Body))?.AsObject() ?? new JsonObject();
    lock (devices)
    {
        if (!devices.TryGetValue(id, out var device)) return NotFound();
        Apply(device.Status, (string?)command["command"] ?? "", command["parameter"]?.ToString() ?? "default");
        return Reply(100, "success", null);
    }
});

app.Run();

// Changes a device's state the way the command would change the real device.
static void Apply(JsonObject status, string command, string parameter)
{
    bool curtain = status.ContainsKey("slidePosition");
    switch (command)
    {
        case "turnOn":
            status["power"] = "on";
            if (curtain) status["slidePosition"] = 0;
            break;
        case "turnOff":
            status["power"] = "off";
            if (curtain) status["slidePosition"] = 100;
            break;
        case "toggle":
            status["power"] = (string?)status["power"] == "on" ? "off" : "on";
            break;
        case "lock":
        case "unlock":
            status["lockState"] = command + "ed";
            break;
        case "setPosition":
            // "index,mode,position"
            status["slidePosition"] = int.Parse(parameter.Split(',').Last());
            break;
        case "setAll":
            // "temperature,mode,fanSpeed,power"
            var parts = parameter.Split(',');
            status["temperature"] = int.Parse(parts[0]);
            status["mode"] = int.Parse(parts[1]);
            status["fanSpeed"] = int.Parse(parts[2]);
            status["power"] = parts[3];
            break;
    }
    status["lastCommand"] = command;
}
