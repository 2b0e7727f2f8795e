// Stand-in for a browser's push service (the server a subscription's endpoint names), since none is
// reachable here: listens on a loopback port, accepts every POST, answers 201 Created, or 410 Gone
// for an endpoint whose path starts with /gone/, and keeps what it received.
using System.Collections.Concurrent;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Stubs.PushService;

public sealed class StandInPushService : IAsyncDisposable
{
    /// <summary>
    /// One delivery request as the push service got it: path, headers and the (encrypted) body.
    /// </summary>
    public record Delivery(string Path, Dictionary<string, string> Headers, byte[] Body);

    private readonly WebApplication _app;

    public ConcurrentQueue<Delivery> Received { get; }

    /// <summary>
    /// "http://127.0.0.1:port", to which a subscription's endpoint path is appended.
    /// </summary>
    public string BaseAddress { get; }

    private StandInPushService(WebApplication app, string baseAddress, ConcurrentQueue<Delivery> received)
    {
        _app = app;
        BaseAddress = baseAddress;
        Received = received;
    }

    /// <summary>
    /// Starts listening on 127.0.0.1 at the given port, or at a free one when port is 0.
    /// </summary>
    public static async Task<StandInPushService> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(o => o.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        var received = new ConcurrentQueue<Delivery>();
        app.MapPost("/{**path}", async (HttpContext context) =>
        {
            var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            var headers = context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase);
            received.Enqueue(new Delivery(context.Request.Path, headers, body.ToArray()));
            return context.Request.Path.StartsWithSegments("/gone") ? Results.StatusCode(410) : Results.StatusCode(201);
        });
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new StandInPushService(app, address.TrimEnd('/'), received);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
