/*
 * Tests web push against a local push service, the MSAL token cache file settings, the report
 * helpers BlazorRenderer and AssemblyHelpers, and the IQueryable cursor helpers. The push and MSAL
 * tests start their own app through StartWithAsync with extra configuration values and dispose it
 * afterwards; the others use the shared factory's services. Decrypt does the receiving browser's
 * half of web push encryption, so the test can read the payload the server sent.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using MelviZa.API.Database.Security;
using MelviZa.API.Database.Security.Models;
using MelviZa.API.Database.Tenants;
using MelviZa.API.Extensions;
using MelviZa.API.Reports;
using MelviZa.Notifications;
using MelviZa.Storage.Models;
using MelviZa.ViewModels;
using MelviZa.ViewModels.Security;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using Stubs.PushService;

namespace MelviZa.API.Tests;

/// <summary>
/// Web push against the stand-in push service, the Microsoft client's token cache, the report
/// helpers and the query helpers.
/// </summary>
[Collection("server")]
public class PushAndHelpersTests(ServerFixture server)
{
    /// <summary>
    /// Base64Url omits padding, the form used for push keys.
    /// </summary>
    private static string B64(byte[] bytes) => Base64Url.EncodeToString(bytes);

    /// <summary>
    /// An uncompressed P-256 point: 0x04, then 32 bytes of X and 32 of Y, 65 bytes in all; this is
    /// the form of p256dh and of the VAPID public key.
    /// </summary>
    private static byte[] Point(ECParameters key) => [0x04, .. key.Q.X!, .. key.Q.Y!];

    /// <summary>
    /// The browser's side of RFC 8291: decrypts an aes128gcm push message body.
    /// </summary>
    private static string Decrypt(byte[] body, ECDiffieHellman browser, byte[] auth)
    {
        // Header layout: a 16-byte salt, a 4-byte record size, a key-length byte at index 20, then
        // the sender's public key. With a 65-byte key the ciphertext starts at 21 + 65 = 86 and
        // ends with a 16-byte GCM tag.
        var salt = body[..16];
        var serverPublic = body[21..(21 + body[20])];
        var cipher = body[(21 + body[20])..];
        // Skips the 0x04 byte: X is bytes 1 to 32 and Y is bytes 33 to 64.
        using var sender = ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = serverPublic[1..33], Y = serverPublic[33..] } });
        // The shared ECDH secret is mixed with the subscription's auth secret as salt and with an
        // info string holding both public keys, receiver first.
        var ikm = HKDF.DeriveKey(HashAlgorithmName.SHA256, browser.DeriveRawSecretAgreement(sender.PublicKey), 32, auth,
            [.. "WebPush: info\0"u8, .. Point(browser.ExportParameters(false)), .. serverPublic]);
        var prk = HKDF.Extract(HashAlgorithmName.SHA256, ikm, salt);
        using var aes = new AesGcm(HKDF.Expand(HashAlgorithmName.SHA256, prk, 16, "Content-Encoding: aes128gcm\0"u8.ToArray()), 16);
        var plain = new byte[cipher.Length - 16];
        // A single record, so the 12-byte nonce is used as derived; the tag is split off the end.
        aes.Decrypt(HKDF.Expand(HashAlgorithmName.SHA256, prk, 12, "Content-Encoding: nonce\0"u8.ToArray()), cipher[..^16], cipher[^16..], plain);
        // The plaintext ends with the 0x02 delimiter and zero padding; cutting at its last
        // occurrence leaves the text.
        return Encoding.UTF8.GetString(plain, 0, Array.LastIndexOf(plain, (byte)2));
    }

    [Fact]
    public async Task PushSubscribesAndDeliversToEverySubscriptionDroppingGoneOnes()
    {
        await using var push = await StandInPushService.StartAsync();
        using var vapid = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var vapidKey = vapid.ExportParameters(true);
        // Keys are passed as base64url configuration values: the public point and the private
        // scalar D.
        await using var app = await server.StartWithAsync(("Vapid:PublicKey", B64(Point(vapidKey))), ("Vapid:PrivateKey", B64(vapidKey.D!)));
        var client = await server.SignInAsync(app: app);

        Assert.Equal(B64(Point(vapidKey)), await client.GetStringAsync("/api/push/get-public-key"));

        using var browser = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var auth = RandomNumberGenerator.GetBytes(16);
        var keys = new { p256dh = B64(Point(browser.ExportParameters(false))), auth = B64(auth) };
        // A subscription missing either keys or endpoint is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/push/subscribe", new { endpoint = push.BaseAddress + "/ok/0" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/push/subscribe", new { keys })).StatusCode);
        (await client.PostAsJsonAsync("/api/push/subscribe", new { endpoint = push.BaseAddress + "/ok/1", keys })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/push/subscribe", new { endpoint = push.BaseAddress + "/ok/2", keys })).EnsureSuccessStatusCode();

        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SecurityDb>();
        var sa = (await db.Users.SingleAsync(u => u.UserName == "SA")).Id;
        var kept = await db.WebPush.SingleAsync(s => s.UserId == sa);
        Assert.Equal((push.BaseAddress + "/ok/2", keys.p256dh, keys.auth), (kept.Endpoint, kept.P256Dh, kept.Auth));
        // A second browser of the same user, whose push service answers 410.
        db.WebPush.Add(new WebPushSubscription { UserId = sa, Endpoint = push.BaseAddress + "/gone/3", Keys = kept.Keys });
        await db.SaveChangesAsync();

        var notification = new NotificationVM { Topic = "Avviso", Content = "Documento pronto", RecipientId = sa };
        (await client.PostAsJsonAsync("/api/push/send", notification)).EnsureSuccessStatusCode();

        // Delivery goes to every stored subscription, /ok/2 and /gone/3, and not to the replaced
        // /ok/1.
        Assert.Equal(["/gone/3", "/ok/2"], push.Received.Select(r => r.Path).Order());
        Assert.All(push.Received, r =>
        {
            Assert.StartsWith("vapid t=", r.Headers["Authorization"]);
            Assert.Equal("aes128gcm", r.Headers["Content-Encoding"]);
            // The payload is the topic and content joined by ": ".
            Assert.Equal("Avviso: Documento pronto", Decrypt(r.Body, browser, auth));
        });
        // AsNoTracking reads the table itself; the /gone/3 row, answered 410, has been deleted.
        Assert.Equal([kept.Id], await db.WebPush.AsNoTracking().Where(s => s.UserId == sa).Select(s => s.Id).ToArrayAsync());
        // The database is shared with other tests, so the remaining subscription is removed.
        await db.WebPush.Where(s => s.UserId == sa).ExecuteDeleteAsync();
    }

    [Fact]
    public async Task MicrosoftClientKeepsItsTokenCacheInTheConfiguredFile()
    {
        // With no cache settings the path defaults to token_cache in the current folder.
        using (var scope = server.Factory.Services.CreateScope())
            Assert.Equal(Path.Combine(".", "token_cache"), scope.ServiceProvider.GetRequiredService<StorageCreationProperties>().CacheFilePath);
        // Without a configured Graph ClientId, resolving the client throws this exception with the
        // message checked next.
        var missing = Assert.Throws<NullReferenceException>(() => server.Factory.Services.GetRequiredService<IPublicClientApplication>());
        Assert.Equal("Servizio MS Graph non configurato.", missing.Message);

        // A cache file holding one signed-in user, in MSAL's own format.
        var clientId = Guid.NewGuid().ToString();
        var folder = Directory.CreateTempSubdirectory("melviza-msal-").FullName;
        var file = Path.Combine(folder, "cache.json");
        File.WriteAllText(file, """
            {"Account":{"u.t-login.microsoftonline.com-t":{"home_account_id":"u.t","environment":"login.microsoftonline.com","realm":"t","local_account_id":"u","username":"anna@contoso.com","authority_type":"MSSTS"}},
             "RefreshToken":{"u.t-login.microsoftonline.com-refreshtoken-CLIENT--":{"home_account_id":"u.t","environment":"login.microsoftonline.com","credential_type":"RefreshToken","client_id":"CLIENT","secret":"x"}}}
            """.Replace("CLIENT", clientId));
        // WithLinuxUnprotectedFiles makes the cache a plain file on Linux instead of using the
        // system keyring.
        await using var app = await server.StartWithAsync(("Microsoft:Graph:ClientId", clientId), ("Microsoft:TokenCache:CacheFileName", "cache.json"),
            ("Microsoft:TokenCache:CacheDirectory", folder), ("Microsoft:TokenCache:WithLinuxUnprotectedFiles", "true"));
        var client = app.Services.GetRequiredService<IPublicClientApplication>();

        var account = Assert.Single(await client.GetAccountsAsync());
        Assert.Equal("anna@contoso.com", account.Username);
        // Removing the account rewrites the cache file without it.
        await client.RemoveAsync(account);
        Assert.DoesNotContain("anna@contoso.com", File.ReadAllText(file));
        Directory.Delete(folder, true);
    }

    private class Greeting : ComponentBase
    {
        /// <summary>
        /// The default shows in the output when no parameter is passed.
        /// </summary>
        [Parameter] public string Name { get; set; } = "mondo";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "p");
            builder.AddContent(1, "Ciao " + Name);
            builder.CloseElement();
        }
    }

    [Fact]
    public async Task ReportsRenderComponentsAndReadEmbeddedResources()
    {
        var services = server.Factory.Services;
        await using var html = new HtmlRenderer(services, services.GetRequiredService<ILoggerFactory>());
        var renderer = new BlazorRenderer(html);
        Assert.Equal("<p>Ciao mondo</p>", await renderer.RenderComponent<Greeting>());
        // Parameters go by name in a dictionary; the content is HTML-encoded, so "&" becomes
        // "&amp;".
        Assert.Equal("<p>Ciao Anna &amp; Bea</p>", await renderer.RenderComponent<Greeting>(new() { ["Name"] = "Anna & Bea" }));

        // Resources are read from the test assembly, which must embed report.txt.
        var resources = new AssemblyHelpers(typeof(PushAndHelpersTests).Assembly);
        Assert.Equal("Rendiconto: è pronto.", resources.ReadAllText("report.txt"));
        Assert.Equal("Rendiconto: è pronto."u8.ToArray(), resources.ReadAllBytes("report.txt"));
        // A missing resource throws a plain Exception whose message names the resource.
        Assert.Equal("Impossibile trovare la risorsa `nessuna.txt`.", Assert.Throws<Exception>(() => resources.ReadAllBytes("nessuna.txt")).Message);
    }

    [Fact]
    public async Task QueryHelpersIncludeFindTheContextAndFillCursors()
    {
        using var scope = server.Factory.Services.CreateScope();
        // TenantId must be set before TenantDb is resolved so the context uses A000's database.
        scope.ServiceProvider.GetRequiredService<Session>().TenantId = "A000";
        var tenantDb = scope.ServiceProvider.GetRequiredService<TenantDb>();
        // The blob, its snapshot and the attribute are saved as one graph.
        var blob = new Blob { Snapshots = [new BlobSnapshot { Name = "a.txt", Attributes = [new BlobAttribute { Key = "k", Value = "v" }] }] };
        tenantDb.Blobs.Add(blob);
        await tenantDb.SaveChangesAsync();
        // Clearing the tracker makes the next query load from the database, so the navigations
        // come only from IncludeStr and not from entities already tracked.
        tenantDb.ChangeTracker.Clear();

        var snapshots = tenantDb.Snapshots.Where(s => s.BlobId == blob.Id);
        Assert.Same(tenantDb, snapshots.GetDbContext());
        // Include paths are given as one comma-separated string.
        var snapshot = ((IQueryable<BlobSnapshot>)snapshots.IncludeStr("Attributes,Blob")).Single();
        Assert.Equal(("k", "v", blob.Id), (snapshot.Attributes.Single().Key, snapshot.Attributes.Single().Value, snapshot.Blob?.Id));
        // The rows are removed again, because A000's database is shared.
        tenantDb.RemoveRange([.. snapshot.Attributes, snapshot, snapshot.Blob!]);
        await tenantDb.SaveChangesAsync();

        var db = scope.ServiceProvider.GetRequiredService<SecurityDb>();
        var a000 = db.Set<Tenant>().Where(t => t.TenantId == "A000");
        IQueryable untyped = a000;
        // ToCursor keeps the entity type, projects to a view model when given one, or applies a
        // selector; the untyped overload without a type yields Tenant objects.
        Assert.Equal("A000", Assert.Single(a000.ToCursor()).TenantId);
        Assert.Equal("A000", Assert.Single(untyped.ToCursor<TenantVM>()).TenantId);
        Assert.IsType<Tenant>(Assert.Single(untyped.ToCursor()));
        Assert.Equal("A000", Assert.Single(a000.ToCursor(t => t.TenantId)));
        // AppendTo adds the query's rows to an existing cursor: one row from ToCursor plus one
        // appended gives 2.
        Assert.Equal(2, a000.AppendTo(a000.ToCursor()).Count);
        Assert.All(untyped.AppendTo(untyped.ToCursor<TenantVM>()), t => Assert.Equal("A000", t.TenantId));
        Assert.Equal(2, untyped.AppendTo(untyped.ToCursor()).Count);

        // The async overloads give the same results as the ones above.
        Assert.Equal("A000", Assert.Single(await a000.ToCursorAsync()).TenantId);
        Assert.Equal("A000", Assert.Single(await untyped.ToCursorAsync<TenantVM>()).TenantId);
        Assert.IsType<Tenant>(Assert.Single(await untyped.ToCursorAsync()));
        Assert.Equal("A000", Assert.Single(await a000.ToCursorAsync(t => t.TenantId)));
        Assert.Equal(2, (await a000.AppendToAsync(await a000.ToCursorAsync())).Count);
        Assert.All(await untyped.AppendToAsync(untyped.ToCursor<TenantVM>()), t => Assert.Equal("A000", t.TenantId));
    }
}
