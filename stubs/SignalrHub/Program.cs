// Stand-in for an ASP.NET SignalR 2 hub server (no such server package restores here). It speaks
// the client's Server-Sent Events protocol for any hub name and prints each hub call it receives.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
var streams = new ConcurrentDictionary<string, CancellationTokenSource>();
var json = JsonSerializerOptions.Default;

app.MapGet("/signalr/negotiate", () => Results.Json(new
{
    ConnectionId = Guid.NewGuid().ToString(),
    ConnectionToken = Guid.NewGuid().ToString(),
    ProtocolVersion = "2.1",
    DisconnectTimeout = 30,
    TransportConnectTimeout = 5,
    KeepAliveTimeout = (int?)null,
    TryWebSockets = false
}, json));

app.MapGet("/signalr/connect", async (HttpContext context, string connectionToken) =>
{
    var closed = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
    streams[connectionToken] = closed;
    context.Response.ContentType = "text/event-stream";
    var connected = JsonSerializer.Serialize(new { C = connectionToken, S = 1, M = Array.Empty<object>() });
    await context.Response.WriteAsync($"data: initialized\n\ndata: {connected}\n\n");
    await context.Response.Body.FlushAsync();
    await Task.Delay(Timeout.Infinite, closed.Token).ContinueWith(_ => streams.TryRemove(connectionToken, out var _));
});

app.MapGet("/signalr/start", () => Results.Json(new { Response = "started" }, json));

// A real ASP.NET SignalR hub invokes the named hub method. This stub only prints the hub name, the
// method and the first argument, and it answers with the invocation id alone.
app.MapPost("/signalr/send", async (HttpRequest request) =>
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    var call = JsonDocument.Parse(WebUtility.UrlDecode(body.Substring("data=".Length))).RootElement;
    Console.WriteLine($"{call.GetProperty("H")} {call.GetProperty("M")} {call.GetProperty("A")[0]}");
    return Results.Json(new { I = call.GetProperty("I").GetString() }, json);
});

app.MapPost("/signalr/abort", (string connectionToken) =>
{
    if (streams.TryGetValue(connectionToken, out var closed))
    {
        closed.Cancel();
    }
});

app.Start();
Console.WriteLine($"Hub listening on {string.Join(", ", app.Urls)}");
app.WaitForShutdown();
