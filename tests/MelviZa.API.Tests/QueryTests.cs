/*
 * Runs the program's query helpers and its confirmation-code provider against the MariaDB
 * databases of the shared ServerFixture instance. Each test opens its own DI scope from the
 * fixture's factory, resolves a scoped service, queries seeded rows and asserts on the results.
 */
using MelviZa.API.Controllers;
using MelviZa.API.Database.Security;
using MelviZa.API.Database.Security.Models;
using MelviZa.API.Extensions;
using MelviZa.API.Services;
using MelviZa.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MelviZa.API.Tests;

/// <summary>
/// The query helpers the list endpoints rest on, over the program's own contexts on MariaDB.
/// </summary>
[Collection("server")]
public class QueryTests(ServerFixture server)
{
    /// <summary>
    /// ParseQuery drops a leading '?', and an empty string gives an empty collection, so callers
    /// can pass URL-style text as is.
    /// </summary>
    private static QueryCollection Query(string text) => new(QueryHelpers.ParseQuery(text));

    [Fact]
    public async Task ODataFilterOrderAndPageRunOnMariaDb()
    {
        using var scope = server.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SecurityDb>();

        var tenants = await db.Set<Tenant>()
            .ApplyFilter(Query("?$filter=substringof('zio',Name) and Id eq A000"))
            .ToListAsync();
        // Both predicates must hold, so the tenant whose name contains "zio" must also have Id
        // A000.
        Assert.Equal("A000", Assert.Single(tenants).Id);

        var query = Query("?$filter=substringof('CanManage',Name) and Category ne 'Users'&$orderby=Name desc&$skip=1&$top=1");
        // The assertion expects the filter to leave Tenants.CanManage and Groups.CanManage;
        // descending order puts Tenants first, so skip 1 and top 1 leave Groups.
        var templates = await db.ClaimTemplates.ApplyFilter(query).ApplyOrderBy(query).ApplyPagination(query).ToListAsync();
        Assert.Equal("Groups.CanManage", Assert.Single(templates).Name);

        // ThrowsAny accepts any exception type, whether parsing the filter or running the query
        // raises it.
        Assert.ThrowsAny<Exception>(() => db.ClaimTemplates.ApplyFilter(Query("?$filter=Name eq")).ToList());
        // No $orderby and no default keeps the query's order; no values select no rows.
        Assert.Equal(3, await db.ClaimTemplates.ApplyOrderBy(Query("")).CountAsync());
        Assert.Empty(await db.Set<Tenant>().WhereIn(Array.Empty<string>(), v => v).ToListAsync());
    }

    /// <summary>
    /// The range is half-open: low is included and high is excluded, so a length of 15 fails for
    /// (1, 15) and passes for (5, 20).
    /// </summary>
    public static bool IsBetween(int value, int low, int high) => low <= value && value < high;

    [Fact]
    public async Task AsExpandedRewritesHelpersIntoSql()
    {
        using var scope = server.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SecurityDb>();

        // Worked values for "Amministrazione": Left(4) is "Ammi", Right(3) is "one", and its
        // length of 15 lies within [5, 20).
        var rows = await db.Set<Tenant>()
            .Where(t => t.Name.Left(4) == "Ammi" && t.Name.Right(3) == "one" && t.TenantId.In("A000,B000")
                && !t.Name.IsEmpty() && t.Name.Like("Amm%") && t.Name.ContainsAny("xyz,zio", ",")
                && t.Id.In(db.Set<Tenant>().Select(x => x.Id)) && IsBetween(t.Name.Length, 5, 20))
            .Select(t => new { t.Id, Label = string.Format("{0}-{1}-{2}-{3}", new object[] { t.TenantId, t.Name, t.Name.Length, t.Id }),
                Year = new DateTime(2024, 5, 6).ToString("yyyy-MM"), Fresh = Global.Sys2015() })
            .AsExpanded()
            .ToListAsync();

        var row = Assert.Single(rows);
        // The label shows TenantId and Id are both A000 and the name is 15 characters long.
        Assert.Equal(("A000-Amministrazione-15-A000", "2024-05"), (row.Label, row.Year));
        Assert.Matches("^[0-9a-f]{32}$", row.Fresh);
        // A length of 15 equals the exclusive upper bound, so no row may match once the query is
        // expanded.
        Assert.Empty(await db.Set<Tenant>().Where(t => IsBetween(t.Name.Length, 1, 15)).AsExpanded().ToListAsync());
    }

    [Fact]
    public async Task ConfirmationCodeValidatesOnlyForItsUserAndPurpose()
    {
        using var scope = server.Factory.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
        var provider = scope.ServiceProvider.GetRequiredService<ConfirmationEmailTokenProvider>();
        var sa = (await users.FindByNameAsync("SA"))!;
        var admin = (await users.FindByNameAsync("Admin"))!;

        // The code is bound to the purpose string and the SA user given here, which is what the
        // later checks rely on.
        var code = await provider.GenerateAsync("EmailConfirmation", users, sa);

        Assert.Matches("^[0-9]{6}$", code);
        Assert.True(await provider.ValidateAsync("EmailConfirmation", code, users, sa));
        Assert.False(await provider.ValidateAsync("ResetPassword", code, users, sa));
        Assert.False(await provider.ValidateAsync("EmailConfirmation", code, users, admin));
        // Adding one modulo a million always gives a different six-digit code; for example, 999999
        // becomes 000000.
        Assert.False(await provider.ValidateAsync("EmailConfirmation", ((int.Parse(code) + 1) % 1000000).ToString("D6"), users, sa));
        Assert.False(await provider.ValidateAsync("EmailConfirmation", "12a456", users, sa));
        // A seventh digit must fail even though the first six match.
        Assert.False(await provider.ValidateAsync("EmailConfirmation", code + "0", users, sa));
    }
}
