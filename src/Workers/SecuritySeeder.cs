/*
 * Seeds the security database with an administration tenant, three permission claim templates, an
 * administrators role for each tenant and two administrative users who are put in all of those
 * roles. SeedAsync runs the steps in a fixed order: the subclass hook, then the tenant and
 * templates, then roles built from the rows now stored, then users. Users come last because they
 * can only be added to roles that already exist. Each helper saves its own changes, so later steps
 * read what earlier ones wrote.
 */
using MelviZa.API.Database.Security;
using MelviZa.API.Database.Security.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace MelviZa.API.Workers;


public abstract class SecuritySeeder
{
	/// <summary>
	/// Runs before any built-in seeding, so tenants or Permission templates added here are included
	/// in the roles built afterwards.
	/// </summary>
	protected abstract Task OnSeedingAsync(CancellationToken cancellationToken = default);

	private SecurityDb db;
	private UserManager<User> userManager;
	private RoleManager<Role> roleManager;
	protected SecuritySeeder(SecurityDb db, UserManager<User> userManager, RoleManager<Role> roleManager)
	{
		this.db = db;
		this.userManager = userManager;
		this.roleManager = roleManager;
	}

	public async Task SeedAsync(CancellationToken cancellationToken = default)
	{
		await OnSeedingAsync(cancellationToken);

		await UpsertTenantAsync("A000", "Amministrazione", cancellationToken);

		await UpsertClaimTemplateAsync("Tenants.CanManage", "Tenants.CanManage", "Permission", "Tenants", "Può gestire le Aziende", cancellationToken);
		await UpsertClaimTemplateAsync("Users.CanManage", "Users.CanManage", "Permission", "Users", "Può gestire gli Utenti", cancellationToken);
		await UpsertClaimTemplateAsync("Groups.CanManage", "Groups.CanManage", "Permission", "Groups", "Può gestire i Gruppi", cancellationToken);

		List<string> roles = [];

		// Read after the upserts above so the lists include this run's rows; A000 is left out
		// because its role is built separately with the full claim list.
		var tenants = await db.Set<Tenant>().Where(t => t.TenantId != "A000").Select(t => t.TenantId).ToListAsync(cancellationToken);
		var claims = await db.Set<ClaimTemplate>().Where(m => m.Target == "Permission").Select(c => c.Name).ToListAsync(cancellationToken);

		var roleId = Security.TenantClaimHelper.ComposeRole("A000", "Amministratori");
		await UpsertRoleAsync(roleId, roleId, "A000", Security.TenantClaimHelper.ComposeMany("A000", claims));
		roles.Add(roleId);
		// Tenants.CanManage goes only to the A000 administrators role. Example: with just the
		// three templates above, A000 gets three claims and every other tenant role gets
		// Users.CanManage and Groups.CanManage.
		claims.RemoveAll(c => c == "Tenants.CanManage");

		foreach (var tenant in tenants)
		{
			roleId = Security.TenantClaimHelper.ComposeRole(tenant, "Amministratori");
			await UpsertRoleAsync(roleId, roleId, tenant, Security.TenantClaimHelper.ComposeMany(tenant, claims));
			roles.Add(roleId);
		}

		await UpsertUserAsync("SA", "SA@local.ext", true, Environment.GetEnvironmentVariable("SA_PASSWORD") ?? "<SA_PASSWORD>", [.. roles]);

		await UpsertUserAsync("Admin", "Admin@local.ext", true, Environment.GetEnvironmentVariable("ADMIN_PASSWORD") ?? "<ADMIN_PASSWORD>", [.. roles]);
	}

	protected async Task<Tenant> UpsertTenantAsync(string tenantId, string name, CancellationToken cancellationToken = default)
	{
		var tenant = new Tenant
		{
			Id = tenantId,
			Name = name,
			TenantId = tenantId,
		};

		// Inserts only when no tenant has this id; an existing row is left unchanged, and the
		// returned object is the instance built above, not the stored one.
		if (null == await db.Set<Tenant>().FirstOrDefaultAsync(t => t.Id == tenantId, cancellationToken))
		{
			db.Add(tenant);
		}

		await db.SaveChangesAsync(cancellationToken);

		return (tenant);
	}

	protected async Task<User> UpsertUserAsync(string username, string email, bool resetPwd, string password, params string[] roles)
	{
		var user = await userManager.FindByNameAsync(username);
		if (null == user)
		{
			user = new()
			{
				UserName = username,
				Email = email,
				EmailConfirmed = true,
			};
			await userManager.CreateAsync(user);
		}

		var currentRoles = await userManager.GetRolesAsync(user);

		// Membership is replaced rather than merged, so the user ends up in exactly the given
		// roles.
		await userManager.RemoveFromRolesAsync(user, currentRoles);
		await userManager.AddToRolesAsync(user, roles);

		// Identity rejects AddPasswordAsync while a password is set, so without the reset an
		// existing user keeps the old one; failures are printed rather than thrown.
		if (resetPwd)
		{
			await userManager.RemovePasswordAsync(user);
		}
		var res = await userManager.AddPasswordAsync(user, password);
		if (false == res.Succeeded)
		{
			foreach (var err in res.Errors)
			{
				System.Console.WriteLine($"  ERR: {err.Code} {err.Description}");
			}
		}

		return (user);
	}

	protected async Task<ClaimTemplate> UpsertClaimTemplateAsync(string id, string name, string target, string category, string? description, CancellationToken cancellationToken = default)
	{
		var claim = await db.Set<ClaimTemplate>().FindAsync([id], cancellationToken);
		if (null == claim)
		{
			claim = new()
			{
				Id = id,
			};
			db.Add(claim);
		}

		// These fields are overwritten on every run, so an existing template is brought back to
		// the seeded values.
		claim.Name = name;
		claim.Target = target;
		claim.Category = category;
		claim.Description = description;

		await db.SaveChangesAsync(cancellationToken);

		return (claim);
	}

	protected async Task<Role> UpsertRoleAsync(string id, string name, string tenantId, params IEnumerable<string> claims)
	{
		var role = await roleManager.FindByIdAsync(id);
		if (null == role)
		{
			role = new Role
			{
				Id = id,
				Name = name,
				TenantId = tenantId,
			};
			await roleManager.CreateAsync(role);
		}
		role.Id = id;
		role.Name = name;
		role.TenantId = tenantId;
		await roleManager.UpdateAsync(role);

		// Existing claims are removed first, so the role ends with exactly the given permissions,
		// each stored as a claim of type Permission.
		var currentClaims = await roleManager.GetClaimsAsync(role);
		foreach (var claim in currentClaims)
		{
			await roleManager.RemoveClaimAsync(role, claim);
		}

		try
		{
			foreach (var claim in claims)
			{
				await roleManager.AddClaimAsync(role, new Claim("Permission", claim));
			}
		}
		catch (Exception)
		{
		}
		return (role);
	}
}
