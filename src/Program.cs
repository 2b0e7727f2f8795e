/*
 * Builds the web host. Headers use UTF-8, the database provider is chosen from configuration, and
 * scoped services plus two hosted workers are registered. The pipeline runs authentication, then
 * the session middleware, then authorization, before the identity endpoints and controllers.
 */
using System.Security.Claims;
using MelviZa;
using MelviZa.API.Database;
using MelviZa.API.Database.Security;
using MelviZa.API.Database.Security.Models;
using MelviZa.API.Database.Tenants;
using MelviZa.API.Settings;
using MelviZa.API.Storage;
using MelviZa.API.Workers;
using MelviZa.Storage;

var builder = WebApplication.CreateBuilder(args);
// Names and attributes of blobs travel in headers, as UTF-8.
builder.WebHost.ConfigureKestrel(options =>
{
    options.RequestHeaderEncodingSelector = _ => System.Text.Encoding.UTF8;
    options.ResponseHeaderEncodingSelector = _ => System.Text.Encoding.UTF8;
});

builder.ConfigureDatabase();
builder.ConfigureEmail();
builder.ConfigureIdentity();
builder.ConfigureMicrosoft();
builder.ConfigureSyncfusion();
builder.ConfigureVapid();

// Set before app start, so every BlobFile path uses it; without the key the default under the app
// folder stays.
BlobFileSystem.Current.RootPath = builder.Configuration["Storage:RootPath"] ?? BlobFileSystem.Current.RootPath;

// One concrete context per provider, each with its own migrations; MySQL unless "SqlServer".
bool sqlServer = builder.Configuration["Database:Provider"] == "SqlServer";
// One Session per request; the middleware fills it, and each tenant database reads it for the same
// request.
builder.Services.AddScoped<Session>();
builder.Services.AddScoped<SecurityDb>(sp =>
{
    var options = new DbConnectionBuilder(Global.AppName + "_SICUREZZE", sp.GetRequiredService<IOptions<DatabaseSettings>>().Value).Build();
    // The factory runs once per scope, and its result depends only on the provider flag read at
    // startup.
    return sqlServer ? new SqlServerSecurityDb(options) : new MySqlSecurityDb(options);
});
if (sqlServer)
    builder.Services.AddTenantDb((sp, options) => new SqlServerTenantDb(sp.GetRequiredService<Session>(), options));
else
    builder.Services.AddTenantDb((sp, options) => new MySqlTenantDb(sp.GetRequiredService<Session>(), options));

builder.Services.AddScoped<SecuritySeeder, DefaultSecuritySeeder>();
builder.Services.AddScoped<IBlobStorage, LocalBlobStorage>();
builder.Services.AddHostedService<SetupWorker>();
builder.Services.AddHostedService<StorageWorker>();
builder.Services.AddControllers();
builder.Services.AddAuthorization();

var app = builder.Build();

app.UseAuthentication();
// The session carries the signed-in user and the tenant the front end works on.
app.Use(async (context, next) =>
{
    // This must follow UseAuthentication so that User carries the signed-in claims. An anonymous
    // request leaves UserId null, and a missing header leaves TenantId null.
    var session = context.RequestServices.GetRequiredService<Session>();
    session.UserId = context.User.FindFirstValue(ClaimTypes.NameIdentifier);
    session.TenantId = context.Request.Headers["X-Tenant-Id"].FirstOrDefault();
    await next();
});
app.UseAuthorization();

// Identity endpoints for User are grouped under api/identity.
app.MapGroup("api/identity").MapIdentityApi<User>();
app.MapControllers();

app.Run();

public partial class Program;
