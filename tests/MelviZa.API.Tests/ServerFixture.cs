using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using MelviZa.API.Database.Tenants;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MimeKit;
using MySqlConnector;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelviZa.API.Tests;

/// <summary>
/// Starts the program once, on MariaDB emptied of this program's databases, and waits until
/// SetupWorker has migrated and seeded them. Settings come from the environment as for the
/// server: Database__Host, Database__Username, Database__Password, SA_PASSWORD, ADMIN_PASSWORD.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public static readonly string StorageRoot = Path.Combine(Path.GetTempPath(), "melviza-tests-" + Guid.NewGuid().ToString("N"));
    public static string SaPassword => Environment.GetEnvironmentVariable("SA_PASSWORD")!;

    public WebApplicationFactory<Program> Factory { get; private set; } = null!;

    /// <summary>
    /// The messages the program sent through SMTP (with AUTH) to the in-process server.
    /// </summary>
    public static readonly ConcurrentQueue<MimeMessage> Mails = new();
    private SmtpServer.SmtpServer? smtp;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("Storage__RootPath", StorageRoot);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var mailbox = new Mailbox(Guid.NewGuid().ToString("N"));
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add((IMessageStore)mailbox);
        services.Add((IUserAuthenticator)mailbox);
        smtp = new SmtpServer.SmtpServer(new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).AllowUnsecureAuthentication(true).AuthenticationRequired(true)).Build(), services);
        _ = smtp.StartAsync(CancellationToken.None);
        foreach (var (key, value) in new[] { ("Type", "smtp"), ("Smtp__Host", "127.0.0.1"), ("Smtp__Port", port.ToString()),
            ("Smtp__Username", "melviza"), ("Smtp__Password", mailbox.Password), ("Sender__Address", "noreply@local.ext") })
            Environment.SetEnvironmentVariable("Email__" + key, value);
        await DropDatabasesAsync();
        Factory = await StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        smtp?.Shutdown();
    }

    private sealed class Mailbox(string secret) : MessageStore, IUserAuthenticator
    {
        public string Password => secret;

        public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken) =>
            Task.FromResult(user == "melviza" && password == Password);

        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            Mails.Enqueue(MimeMessage.Load(new MemoryStream(buffer.ToArray())));
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    /// <summary>
    /// A new instance of the program, returned once the tenant A000's database is migrated.
    /// </summary>
    public static async Task<WebApplicationFactory<Program>> StartAsync()
    {
        var factory = new WebApplicationFactory<Program>();
        // Kestrel, as in production: it is what checks header values.
        factory.UseKestrel(0);
        factory.StartServer();
        for (int i = 0; ; i++)
        {
            try
            {
                using var scope = factory.Services.CreateScope();
                scope.ServiceProvider.GetRequiredService<Session>().TenantId = "A000";
                var db = scope.ServiceProvider.GetRequiredService<TenantDb>();
                if (!(await db.Database.GetPendingMigrationsAsync()).Any())
                {
                    await db.Blobs.AnyAsync();
                    return factory;
                }
            }
            catch (Exception) when (i < 120)
            {
            }
            await Task.Delay(500);
        }
    }

    private static async Task DropDatabasesAsync()
    {
        var host = (Environment.GetEnvironmentVariable("Database__Host") ?? "localhost:3306").Split(':');
        var csb = new MySqlConnectionStringBuilder
        {
            Server = host[0],
            Port = host.Length > 1 ? uint.Parse(host[1]) : 3306,
            UserID = Environment.GetEnvironmentVariable("Database__Username") ?? "melviza",
            Password = Environment.GetEnvironmentVariable("Database__Password"),
        };
        await using var connection = new MySqlConnection(csb.ConnectionString);
        await connection.OpenAsync();
        var names = new List<string>();
        await using (var reader = await new MySqlCommand($"SHOW DATABASES LIKE '{Global.AppName}\\_%'", connection).ExecuteReaderAsync())
            while (await reader.ReadAsync())
                names.Add(reader.GetString(0));
        foreach (var name in names)
            await new MySqlCommand($"DROP DATABASE `{name}`", connection).ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A second instance of the program with the given settings, that neither migrates nor seeds.
    /// </summary>
    public async Task<WebApplicationFactory<Program>> StartWithAsync(params (string Key, string Value)[] settings)
    {
        Global.HandleMigration = false;
        var app = Factory.WithWebHostBuilder(b => { foreach (var (key, value) in settings) b.UseSetting(key, value); });
        // SetupWorker reads the flag once it runs, so the flag is restored only after it has ended.
        await app.Services.GetServices<IHostedService>().OfType<BackgroundService>().Single(w => w.GetType().Name == "SetupWorker").ExecuteTask!;
        Global.HandleMigration = true;
        return app;
    }

    /// <summary>
    /// A client of the program, or of the given instance, signed in with the identity cookie and
    /// working on the given tenant.
    /// </summary>
    public async Task<HttpClient> SignInAsync(string user = "SA", string? password = null, string tenant = "A000", WebApplicationFactory<Program>? app = null)
    {
        // The program's client, as curl does, sends and reads header values as UTF-8; other instances run in memory.
        var client = app?.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false }) ?? new HttpClient(new SocketsHttpHandler
            { UseCookies = false, RequestHeaderEncodingSelector = (_, _) => Encoding.UTF8, ResponseHeaderEncodingSelector = (_, _) => Encoding.UTF8 })
            { BaseAddress = Factory.ClientOptions.BaseAddress };
        var response = await client.PostAsJsonAsync("/api/identity/login?useCookies=true", new { email = user, password = password ?? SaPassword });
        response.EnsureSuccessStatusCode();
        client.DefaultRequestHeaders.Add("Cookie", string.Join("; ", response.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0])));
        client.DefaultRequestHeaders.Add("X-Tenant-Id", tenant);
        return client;
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>;
