/*
 * Checks the program's start against the shared ServerFixture instance: migrations are applied,
 * the expected rows are seeded, and a second instance on the same databases reseeds without
 * changing them and keeps added data. It also checks the login cookie's attributes and the
 * authorisation it grants, and checks that the license endpoint answers 204 unless a second
 * instance started through StartWithAsync has the setting.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using MelviZa.API.Database.Security;
using MelviZa.API.Database.Security.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MelviZa.API.Tests;

/// <summary>
/// The start: databases, seeding, sign-in and the license endpoint.
/// </summary>
[Collection("server")]
public class StartTests(ServerFixture server)
{
    /// <summary>
    /// Each query is sorted, so two snapshots compare element by element with Assert.Equal. The
    /// snapshot holds tenant ids, claim template ids, the claim values and member count of role
    /// A000.Amministratori, and the user names.
    /// </summary>
    private static async Task<object[]> SeededAsync(SecurityDb db) =>
    [
        await db.Set<Tenant>().Select(t => t.TenantId).OrderBy(t => t).ToArrayAsync(),
        await db.ClaimTemplates.Select(t => t.Id).OrderBy(t => t).ToArrayAsync(),
        await db.RoleClaims.Where(c => c.RoleId == "A000.Amministratori").Select(c => c.ClaimValue).OrderBy(c => c).ToArrayAsync(),
        await db.Users.Select(u => u.UserName).OrderBy(u => u).ToArrayAsync(),
        await db.UserRoles.Where(r => r.RoleId == "A000.Amministratori").CountAsync(),
    ];

    [Fact]
    public async Task StartMigratesSeedsAndARestartKeepsOtherData()
    {
        using (var scope = server.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<SecurityDb>();
            Assert.Empty(await db.Database.GetPendingMigrationsAsync());
            var seeded = await SeededAsync(db);
            Assert.Contains("A000", (string[])seeded[0]);
            Assert.Equal(["Groups.CanManage", "Tenants.CanManage", "Users.CanManage"], (string[])seeded[1]);
            Assert.Equal(["A000.Groups.CanManage", "A000.Tenants.CanManage", "A000.Users.CanManage"], (string?[])seeded[2]);
            // Keeping only Admin and SA lets other user rows exist without failing the check.
            Assert.Equal(["Admin", "SA"], ((string?[])seeded[3]).Where(u => u is "Admin" or "SA"));
        }

        string hash;
        object[] before;
        using (var scope = server.Factory.Services.CreateScope())
        {
            var roles = scope.ServiceProvider.GetRequiredService<RoleManager<Role>>();
            // This role is not produced by seeding, so finding it after the restart shows that the
            // restart keeps data.
            await roles.CreateAsync(new Role { Id = "A000.Restart", Name = "A000.Restart", TenantId = "A000" });
            var db = scope.ServiceProvider.GetRequiredService<SecurityDb>();
            before = await SeededAsync(db);
            // The hash before the restart is what the wait loop compares against to tell when
            // reseeding has finished.
            hash = (await db.Users.SingleAsync(u => u.UserName == "Admin")).PasswordHash!;
        }

        // A plain factory, unlike StartWithAsync, does not clear Global.HandleMigration, so this
        // instance runs its own setup.
        await using var second = new WebApplicationFactory<Program>();
        using (var scope = second.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<SecurityDb>();
            // Seeding ends by giving Admin its password again, with a new salt.
            for (int i = 0; i < 120 && !await db.Users.AnyAsync(u => u.UserName == "Admin" && u.PasswordHash != hash && u.PasswordHash != null); i++)
                await Task.Delay(250);
            // If the wait timed out after about 30 seconds, this comparison still runs and decides
            // the test.
            Assert.Equal(before, await SeededAsync(db));
            Assert.NotNull(await db.Roles.FindAsync("A000.Restart"));
        }
    }

    [Fact]
    public async Task LoginSetsACookieThatAuthorisesCalls()
    {
        // With HandleCookies off, the client never stores the login cookie and stays anonymous.
        var anonymous = server.Factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false, BaseAddress = server.Factory.ClientOptions.BaseAddress });
        var wrong = await anonymous.PostAsJsonAsync("/api/identity/login?useCookies=true", new { email = "SA", password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/identity/users/me")).StatusCode);

        // The Identity cookie carries the settings ConfigureIdentity gives it.
        var login = await anonymous.PostAsJsonAsync("/api/identity/login?useCookies=true", new { email = "SA", password = ServerFixture.SaPassword });
        var cookie = login.Headers.GetValues("Set-Cookie").Single();
        Assert.EndsWith("; path=/; secure; samesite=strict; httponly", cookie);
        // The lifetime expected is 12 hours, and the 11.9-hour floor allows a few minutes between
        // issuing and parsing.
        var expires = DateTimeOffset.Parse(Regex.Match(cookie, "expires=([^;]+)").Groups[1].Value) - DateTimeOffset.UtcNow;
        Assert.InRange(expires, TimeSpan.FromHours(11.9), TimeSpan.FromHours(12));

        // SignInAsync passes the cookie explicitly in a Cookie header over a socket client.
        var client = await server.SignInAsync();
        var me = await client.GetFromJsonAsync<Dictionary<string, object>>("/api/identity/users/me");
        // The JSON keys arrive in camelCase, hence userName.
        Assert.Equal("SA", me!["userName"].ToString());
    }

    [Fact]
    public async Task LicenseIsEchoedOnlyWhenConfigured()
    {
        var client = server.Factory.CreateClient();
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/api/license")).StatusCode);

        // The second instance is disposed at the end of the test and neither migrates nor seeds.
        await using var licensed = await server.StartWithAsync(("Syncfusion:License", "test-value"));
        var response = await licensed.CreateClient().GetAsync("/api/license");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("test-value", await response.Content.ReadAsStringAsync());
    }
}
