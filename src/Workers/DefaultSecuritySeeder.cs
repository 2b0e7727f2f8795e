using MelviZa.API.Database.Security;
using MelviZa.API.Database.Security.Models;
using Microsoft.AspNetCore.Identity;

namespace MelviZa.API.Workers;

/// <summary>
/// The seeder the start registers: this API seeds nothing beyond the base seeder's tenant, claim
/// templates, administrator roles and users.
/// </summary>
public class DefaultSecuritySeeder(SecurityDb db, UserManager<User> userManager, RoleManager<Role> roleManager)
	: SecuritySeeder(db, userManager, roleManager)
{
	protected override Task OnSeedingAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
