/*
 * Exercises the identity API over HTTP, with clients signed in through the shared ServerFixture.
 * Results are checked in the JSON replies or read back through UserManager and SecurityDb in a
 * fresh service scope. Each test builds its names with Uid, so tests sharing the "server"
 * collection's database don't clash. OkAsync and RefusedAsync check the status and return or
 * search the body. Mail and Code read the last message the fixture captured for an address. The
 * steps depend on order: a user exists before it signs in, a role before it is assigned, and a
 * mail is sent before its code is read.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelviZa.API.Database.Security;
using MelviZa.API.Database.Security.Models;
using MelviZa.API.Database.Tenants;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;

namespace MelviZa.API.Tests;

/// <summary>
/// Profile, users, roles, tenants, user roles and the e-mail flows, called as the front end calls
/// them; e-mail goes through SMTP to the fixture's server.
/// </summary>
[Collection("server")]
public class IdentityTests(ServerFixture server)
{
    private const string Api = "/api/identity/";

    /// <summary>
    /// "t" plus the first 8 hex digits of a new GUID, for example "t3f9a0c12", so names differ from
    /// run to run against the same database.
    /// </summary>
    private static string Uid() => "t" + Guid.NewGuid().ToString("N")[..8];

    private static async Task<string> OkAsync(Task<HttpResponseMessage> call)
    {
        // The body is read before the assertion so that a failed status shows the server's error
        // text as the assertion message.
        var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        return body;
    }

    /// <summary>
    /// With the default empty text, Contains always passes, so only the status is checked.
    /// </summary>
    private static async Task RefusedAsync(Task<HttpResponseMessage> call, HttpStatusCode status, string text = "")
    {
        var response = await call;
        Assert.Equal(status, response.StatusCode);
        Assert.Contains(text, await response.Content.ReadAsStringAsync());
    }

    private static async Task<JsonElement> GetAsync(HttpClient client, string url) =>
        JsonDocument.Parse(await OkAsync(client.GetAsync(Api + url))).RootElement;

    /// <summary>
    /// Keeps the array order, so assertions on the result also check the server's ordering; throws
    /// if an element lacks the property.
    /// </summary>
    private static string[] Names(JsonElement items, string property = "userName") =>
        items.EnumerateArray().Select(x => x.GetProperty(property).GetString()!).ToArray();

    /// <summary>
    /// Every listed claim is sent as selected; with no claims the role is created with none
    /// selected.
    /// </summary>
    private static object Role(string name, string tenant, params string[] claims) =>
        new { name, tenantId = tenant, claims = claims.Select(c => new { claimId = c, isSelected = true }) };

    /// <summary>
    /// Reads the static list the fixture fills; Last throws if no mail to that address arrived, so
    /// call it only after the request that sends the mail has returned.
    /// </summary>
    private static MimeMessage Mail(string to) => ServerFixture.Mails.Last(m => m.To.Mailboxes.Any(a => a.Address == to));

    /// <summary>
    /// Uses the text body, else the HTML body, else "". It takes the run of word characters or
    /// hyphens after "numerico " or ": ", so "...codice numerico 123456 ..." yields "123456"; with
    /// no match it returns "".
    /// </summary>
    private static string Code(string to) => Regex.Match(Mail(to).TextBody ?? Mail(to).HtmlBody ?? "", @"(?:numerico |: )([\w-]+)").Groups[1].Value;

    /// <summary>
    /// The confirmEmail and resetPassword calls are given the code as base64url of its UTF-8 bytes,
    /// e.g. "123456" becomes "MTIzNDU2".
    /// </summary>
    private static string B64(string text) => WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(text));

    private async Task<User?> FindAsync(string name)
    {
        // A new scope per lookup means UserManager reads the current database row rather than an
        // entity tracked by an earlier lookup; returns null when the name is unknown.
        using var scope = server.Factory.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<UserManager<User>>().FindByNameAsync(name);
    }

    private async Task<HttpClient> NewUserAsync(HttpClient sa, string name)
    {
        // The password is always "Pw-1" plus the name, so later steps can sign in again as this
        // user with that pattern.
        await OkAsync(sa.PostAsJsonAsync(Api + "users", new { userName = name, email = name + "@local.ext", password = "Pw-1" + name }));
        return await server.SignInAsync(name, "Pw-1" + name);
    }

    [Fact]
    public async Task ProfileIsReadAndPatched()
    {
        var u = Uid();
        var me = await NewUserAsync(await server.SignInAsync(), u);

        // Surname and first name are sent separately.
        await OkAsync(me.PatchAsJsonAsync(Api + "users/me", new { cognome = "Rossi", nome = "Mario", residenza = "Roma", dataNascita = "1980-02-03" }));

        var read = await GetAsync(me, "users/me");
        // The read shows them joined as denominazione, surname first ("Rossi Mario"), and the
        // date-only dataNascita comes back as a date-time at midnight.
        Assert.Equal([u, "Rossi Mario", "Roma", "1980-02-03T00:00:00"],
            new[] { "userName", "denominazione", "residenza", "dataNascita" }.Select(p => read.GetProperty(p).GetString()));
    }

    [Fact]
    public async Task UsersAreCreatedListedImportedUpdatedAndDeleted()
    {
        var sa = await server.SignInAsync();
        var u = Uid();
        // Role Ids are the tenant code, a dot and the name ("A000." + u), which is the roleId that
        // import-csv is given at 96.
        await OkAsync(sa.PostAsJsonAsync(Api + "roles", Role(u, "A000", "Users.CanManage")));
        await OkAsync(sa.PostAsJsonAsync(Api + "users", new { userName = u + "a", email = u + "a@local.ext", cognome = "Alfa" }));
        await NewUserAsync(sa, u + "b");
        // User "a" was created without a password yet has a hash, so the server sets one.
        Assert.NotNull((await FindAsync(u + "a"))!.PasswordHash);

        // "a" already exists and "c" is new; both end up in the role, while "b" never gets it.
        var utenti = new[] { (u + "a", "Alfa", ""), (u + "c", "Gamma", "Gina") }
            .Select(x => new { userName = x.Item1, email = x.Item1 + "@local.ext", cognome = x.Item2, nome = x.Item3 });
        await OkAsync(sa.PostAsJsonAsync(Api + "users/import-csv", new { roleId = "A000." + u, utenti }));

        // Users a, b and c match; in descending order they are c, b, a; skipping 1 and taking 2
        // leaves b, a. inlinecount is 3 because it counts before paging.
        var page = await GetAsync(sa, $"users?$filter=substringof('{u}',UserName)&$orderby=UserName desc&$top=2&$skip=1&$inlinecount=allpages");
        Assert.Equal(3, page.GetProperty("inlinecount").GetInt32());
        Assert.Equal([u + "b", u + "a"], Names(page.GetProperty("results")));
        // $claims keeps only users whose roles carry the tenant-prefixed claim: a and c through
        // the import, not b.
        var claimed = await GetAsync(sa, $"users?$claims=A000.Users.CanManage&$filter=substringof('{u}',UserName)");
        Assert.Equal([u + "a", u + "c"], Names(claimed));
        Assert.All(claimed.EnumerateArray(), x => Assert.Equal(["A000"], Names(x.GetProperty("tenants"), "tenantId")));

        var id = (await FindAsync(u + "a"))!.Id;
        // No password in this update, so only the profile changes; cognome and nome join into
        // Denominazione and phone goes to PhoneNumber.
        await OkAsync(sa.PutAsJsonAsync(Api + "users", new { id, userName = u + "a", email = u + "a@local.ext", cognome = "Alfa", nome = "Uno", phone = "3331234567" }));
        var updated = (await FindAsync(u + "a"))!;
        Assert.Equal(("Alfa Uno", "3331234567"), (updated.Denominazione, updated.PhoneNumber));
        // An update with a password replaces it; the sign-in at 113 relies on this.
        await OkAsync(sa.PutAsJsonAsync(Api + "users", new { id, userName = u + "a", email = u + "a@local.ext", password = "Pw-2" + u }));
        // A refused password or user name leaves the account as it was.
        await RefusedAsync(sa.PutAsJsonAsync(Api + "users", new { id, userName = u + "a", email = u + "a@local.ext", password = "x" }), HttpStatusCode.BadRequest, "PasswordTooShort");
        // Renaming "a" to the existing name of "c" is refused.
        await RefusedAsync(sa.PutAsJsonAsync(Api + "users", new { id, userName = u + "c", email = u + "a@local.ext" }), HttpStatusCode.BadRequest, "DuplicateUserName");
        // Signing in with the Pw-2 password proves that neither refused update changed the
        // account.
        await server.SignInAsync(u + "a", "Pw-2" + u);

        await OkAsync(sa.DeleteAsync(Api + "users/" + (await FindAsync(u + "b"))!.Id));
        Assert.Null(await FindAsync(u + "b"));
    }

    [Fact]
    public async Task RolesAreListedCreatedUpdatedAndDeleted()
    {
        var sa = await server.SignInAsync();
        var u = Uid();
        await OkAsync(sa.PostAsJsonAsync(Api + "roles", Role(u, "A000", "Users.CanManage")));
        // The PUT is matched by Id: it renames the role and replaces its claims, turning
        // Users.CanManage off and Groups.CanManage on.
        await OkAsync(sa.PutAsJsonAsync(Api + "roles", new { id = "A000." + u, name = u + "x", tenantId = "A000", claims = new[] { new { claimId = "Groups.CanManage", isSelected = true } } }));

        // This listing returns a bare array with the total in the X-Total-Count header, unlike the
        // users listing's inlinecount object.
        var response = await sa.GetAsync($"{Api}roles?$filter=Id eq 'A000.{u}'");
        Assert.Equal("1", response.Headers.GetValues("X-Total-Count").Single());
        var role = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement[0];
        // The name is read back with the tenant prefix, although it was sent without one.
        Assert.Equal(("A000." + u + "x", "A000"), (role.GetProperty("name").GetString(), role.GetProperty("tenantId").GetString()));
        // Every available claim is listed, sorted, each with a flag; after the update only
        // Groups.CanManage is selected.
        Assert.Equal(["Groups.CanManage", "Tenants.CanManage", "Users.CanManage"], Names(role.GetProperty("claims"), "claimId"));
        Assert.Equal([true, false, false], role.GetProperty("claims").EnumerateArray().Select(c => c.GetProperty("isSelected").GetBoolean()));

        // With A000.Tenants.CanManage another tenant's role may be created and deleted.
        await OkAsync(sa.PostAsJsonAsync(Api + "roles", Role(u, "ZZZZ")));
        await OkAsync(sa.DeleteAsync(Api + "roles/ZZZZ." + u));
        await OkAsync(sa.DeleteAsync(Api + "roles/A000." + u));
        // Both deletions took effect: no role Id containing u remains in any tenant.
        Assert.Equal(0, (await GetAsync(sa, $"roles?$filter=substringof('{u}',Id)")).GetArrayLength());
    }

    [Fact]
    public async Task TenantsGetTheNextCodeAnAdministratorRoleAndADatabase()
    {
        var sa = await server.SignInAsync();
        var u = Uid();
        // A tenant whose database can't be migrated doesn't stop the next ones.
        Global.TenantsQueue.Enqueue(new string('X', 80));
        await OkAsync(sa.PostAsJsonAsync(Api + "tenants", new { name = u + "1" }));
        await OkAsync(sa.PostAsJsonAsync(Api + "tenants", new { name = u + "2" }));

        // Sorted by name, so codes[0] belongs to u + "1" and codes[1] to u + "2"; this listing
        // returns count and items.
        var list = await GetAsync(sa, $"tenants?$filter=substringof('{u}',Name)&$orderby=Name&$inlinecount=allpages");
        Assert.Equal(2, list.GetProperty("count").GetInt32());
        var codes = Names(list.GetProperty("items"), "tenantId");
        // Codes are consecutive hex numbers; for example "A00F" (0xA00F) is followed by "A010"
        // (0xA010).
        Assert.Equal(Convert.ToInt32(codes[0], 16) + 1, Convert.ToInt32(codes[1], 16));
        var admins = codes[1] + ".Amministratori";
        using (var scope = server.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<SecurityDb>();
            // c[5..] drops the tenant code and dot, so a stored "A010.Groups.CanManage" compares
            // as "Groups.CanManage".
            Assert.Equal(["Groups.CanManage", "Tenants.CanManage", "Users.CanManage"],
                (await db.RoleClaims.Where(c => c.RoleId == admins).Select(c => c.ClaimValue!).OrderBy(c => c).ToArrayAsync()).Select(c => c[5..]));
            // Creating a tenant puts the Admin and SA users into its Amministratori role.
            Assert.Equal(["Admin", "SA"], await db.UserRoles.Where(r => r.RoleId == admins)
                .Join(db.Users, r => r.UserId, x => x.Id, (r, x) => x.UserName!).OrderBy(n => n).ToArrayAsync());
        }
        // The tenant database is migrated in the background, so this polls up to 60 times at 500
        // ms intervals, about 30 seconds in all.
        var migrated = false;
        for (int i = 0; i < 60 && !migrated; i++, await Task.Delay(500))
        {
            using var scope = server.Factory.Services.CreateScope();
            // TenantId must be set before TenantDb is resolved for the context to open that
            // tenant's database.
            scope.ServiceProvider.GetRequiredService<Session>().TenantId = codes[1];
            // Any exception, such as the database not existing yet, is swallowed so the loop tries
            // again.
            try { migrated = !(await scope.ServiceProvider.GetRequiredService<TenantDb>().Database.GetPendingMigrationsAsync()).Any(); }
            catch (Exception) { }
        }
        Assert.True(migrated);

        await NewUserAsync(sa, u);
        await OkAsync(sa.PostAsJsonAsync(Api + "user-roles", new { userName = u, roleId = codes[0] + ".Amministratori" }));
        // The new user belongs only to the first tenant's Amministratori role, so the tenants list
        // it signs in to see holds just that tenant.
        Assert.Equal([codes[0]], Names(await GetAsync(await server.SignInAsync(u, "Pw-1" + u), "tenants"), "tenantId"));

        await OkAsync(sa.PutAsJsonAsync(Api + "tenants", new { id = codes[0], tenantId = codes[0], name = u + "x" }));
        await OkAsync(sa.DeleteAsync(Api + "tenants/" + codes[1]));
        Assert.Equal([u + "x"], Names(await GetAsync(sa, $"tenants?$filter=substringof('{u}',Name)"), "name"));
        // Deleting the second tenant also removed every role with its code.
        Assert.Equal(0, (await GetAsync(sa, $"roles?$filter=TenantId eq '{codes[1]}'")).GetArrayLength());
    }

    [Fact]
    public async Task UserRolesAreListedInvitedAndRemoved()
    {
        var sa = await server.SignInAsync();
        var u = Uid();
        await OkAsync(sa.PostAsJsonAsync(Api + "roles", Role(u, "A000")));
        // A renamed role keeps its Id, which invite, import and removal are given.
        await OkAsync(sa.PutAsJsonAsync(Api + "roles", new { id = "A000." + u, name = u + "x", tenantId = "A000", claims = Array.Empty<object>() }));
        // Both users are created without a password; assigning the role then sends each an
        // invitation mail.
        foreach (var n in new[] { "a", "b" })
        {
            await OkAsync(sa.PostAsJsonAsync(Api + "users", new { userName = u + n, email = $"{u}{n}@local.ext", cognome = n }));
            await OkAsync(sa.PostAsJsonAsync(Api + "user-roles", new { userName = u + n, roleId = "A000." + u }));
        }
        // The subject names the inviting tenant, Amministrazione (A000).
        Assert.Contains("Amministrazione ti ha invitato", Mail(u + "b@local.ext").Subject);
        Assert.Matches(@"collaborare con Amministrazione\s+Utilizza il seguente codice numerico \d{6} ", Mail(u + "b@local.ext").TextBody);
        var b = (await FindAsync(u + "b"))!.Id;
        // An anonymous client confirms with the six-digit code from the invitation,
        // base64url-encoded.
        await OkAsync(server.Factory.CreateClient().GetAsync($"{Api}confirmEmail?userId={b}&code={B64(Code(u + "b@local.ext"))}"));
        Assert.True((await FindAsync(u + "b"))!.EmailConfirmed);

        await OkAsync(sa.PostAsJsonAsync(Api + "users/import-csv", new { roleId = "A000." + u, utenti = new[] { new { userName = u + "c", email = u + "c@local.ext" } } }));

        // This listing returns count and value; in descending user-name order it holds c, b, a.
        var list = await GetAsync(sa, $"user-roles?$roleId=A000.{u}&$orderby=UserName desc&$inlinecount=allpages");
        Assert.Equal(3, list.GetProperty("count").GetInt32());
        Assert.Equal([u + "c", u + "b", u + "a"], Names(list.GetProperty("value")));
        // Index 1 is b's membership, so a and c remain.
        await OkAsync(sa.DeleteAsync(Api + "user-roles/" + list.GetProperty("value")[1].GetProperty("id").GetString()));
        Assert.Equal([u + "a", u + "c"], Names(await GetAsync(sa, $"user-roles?$roleId=A000.{u}&$orderby=UserName")));
    }

    [Fact]
    public async Task RegistrationMailsALinkThatConfirmsTheEmail()
    {
        var anonymous = server.Factory.CreateClient();
        var to = Uid() + "@local.ext";
        await OkAsync(anonymous.PostAsJsonAsync(Api + "register", new { email = to, password = "Pw-1" + to }));
        // The link is taken from the HTML body, HTML-decoded (for example &amp; back to &), and
        // followed without signing in.
        await OkAsync(anonymous.GetAsync(WebUtility.HtmlDecode(Regex.Match(Mail(to).HtmlBody, "href=\"([^\"]+)\"").Groups[1].Value)));
        Assert.True((await FindAsync(to))!.EmailConfirmed);
    }

    [Fact]
    public async Task EmailCodesConfirmAndResetThroughSmtp()
    {
        var sa = await server.SignInAsync();
        var anonymous = server.Factory.CreateClient();
        var u = Uid();
        var to = u + "@local.ext";
        await OkAsync(sa.PostAsJsonAsync(Api + "users", new { userName = u, email = to }));
        var id = (await FindAsync(u))!.Id;

        // For an unconfirmed address, re-send-token mails an activation code.
        await OkAsync(sa.PostAsync(Api + "users/administration/re-send-token/" + id, null));
        Assert.EndsWith("Attivazione account", Mail(to).Subject);
        // A code is picked that surely differs from the real one ("000000", or "000001" if the
        // real code is "000000"), and it is refused with 401.
        await RefusedAsync(anonymous.GetAsync($"{Api}confirmEmail?userId={id}&code={B64(Code(to) == "000000" ? "000001" : "000000")}"), HttpStatusCode.Unauthorized);
        await OkAsync(anonymous.GetAsync($"{Api}confirmEmail?userId={id}&code={B64(Code(to))}"));
        Assert.True((await FindAsync(u))!.EmailConfirmed);

        // After confirmation the same endpoint mails a password reset instead.
        await OkAsync(sa.PostAsync(Api + "users/administration/re-send-token/" + id, null));
        Assert.Equal("Reset Password", Mail(to).Subject);
        // Here the reset code is sent base64url-encoded, while at 244 the code from forgotPassword
        // is sent as read; both are accepted.
        await OkAsync(anonymous.PostAsJsonAsync(Api + "resetPassword", new { email = to, resetCode = B64(Code(to)), newPassword = "Pw-1" + u }));
        await server.SignInAsync(u, "Pw-1" + u);

        await OkAsync(anonymous.PostAsJsonAsync(Api + "forgotPassword", new { email = to }));
        await OkAsync(anonymous.PostAsJsonAsync(Api + "resetPassword", new { email = to, resetCode = Code(to), newPassword = "Pw-2" + u }));
        await server.SignInAsync(u, "Pw-2" + u);
    }

    [Fact]
    public async Task RefusalsWithoutPermissionForAdministratorsAndWithoutEmail()
    {
        var sa = await server.SignInAsync();
        var u = Uid();
        var plain = await NewUserAsync(sa, u);
        await RefusedAsync(plain.PostAsJsonAsync(Api + "users", new { userName = u + "x", email = "x@local.ext" }), HttpStatusCode.Forbidden);
        await RefusedAsync(plain.PostAsJsonAsync(Api + "tenants", new { name = u }), HttpStatusCode.Forbidden);
        await RefusedAsync(plain.PostAsJsonAsync(Api + "roles", Role(u, "A000")), HttpStatusCode.Forbidden);
        // A user with no role sees an empty tenants list.
        Assert.Equal(0, (await GetAsync(plain, "tenants")).GetArrayLength());

        // A group manager of A000 only: its own "Amministratori" role and other tenants are refused.
        var admins = $"A000.{u}Amministratori";
        // This role has only Groups.CanManage, and its name ends in "Amministratori".
        await OkAsync(sa.PostAsJsonAsync(Api + "roles", Role(u + "Amministratori", "A000", "Groups.CanManage")));
        await OkAsync(sa.PostAsJsonAsync(Api + "roles", Role(u, "ZZZZ")));
        await OkAsync(sa.PostAsJsonAsync(Api + "user-roles", new { userName = u, roleId = admins }));
        // The client signed in before the grant already sees the role, and it sees no role of
        // ZZZZ.
        Assert.Equal([admins], Names(await GetAsync(plain, $"roles?$filter=substringof('{u}',Id)"), "id"));
        // Groups.CanManage does not allow sending a push to another user.
        await RefusedAsync(plain.PostAsJsonAsync("/api/push/send", new { topic = "x", content = "y", recipientId = (await FindAsync("SA"))!.Id }), HttpStatusCode.Forbidden);
        var groups = await server.SignInAsync(u, "Pw-1" + u);
        // The texts are the server's Italian refusals: adding a role to another tenant, deleting
        // another tenant's role, and deleting its own Amministratori role.
        await RefusedAsync(groups.PostAsJsonAsync(Api + "roles", Role(u + "y", "ZZZZ")), HttpStatusCode.BadRequest, "aggiungere un ruolo");
        await RefusedAsync(groups.DeleteAsync(Api + "roles/ZZZZ." + u), HttpStatusCode.BadRequest, "eliminare un ruolo di una azienda");
        await RefusedAsync(groups.DeleteAsync(Api + "roles/" + admins), HttpStatusCode.BadRequest, "Ruolo Amministratori");
        // A user-role Id is standard base64 of "userName|roleId"; removing one's own membership is
        // refused.
        await RefusedAsync(groups.DeleteAsync(Api + "user-roles/" + Convert.ToBase64String(Encoding.ASCII.GetBytes($"{u}|{admins}"))),
            HttpStatusCode.BadRequest, "togliersi");

        // Imported users may have no email.
        await OkAsync(sa.PostAsJsonAsync(Api + "users/import-csv", new { roleId = "A000." + u + "Amministratori", utenti = new[] { new { userName = u + "n" } } }));
        // Without an email, resending the token and inviting are refused, while creating a user
        // through users returns 500 and leaves no account.
        await RefusedAsync(sa.PostAsync(Api + "users/administration/re-send-token/" + (await FindAsync(u + "n"))!.Id, null), HttpStatusCode.BadRequest, "email");
        await RefusedAsync(sa.PostAsJsonAsync(Api + "user-roles", new { userName = u + "n", roleId = admins }), HttpStatusCode.NotFound, "email errata");
        await RefusedAsync(sa.PostAsJsonAsync(Api + "users", new { userName = u + "m" }), HttpStatusCode.InternalServerError, "Email obbligatoria");
        Assert.Null(await FindAsync(u + "m"));
    }
}
