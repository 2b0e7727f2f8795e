/*
 * CRUD for identity roles under api/identity/roles, limited to the tenant in the injected Session
 * unless the caller holds the current tenant's Tenants.CanManage permission. Role names and
 * Permission claim values carry the tenant as a prefix through TenantClaimHelper, so the same role
 * name can exist in several tenants. GET returns each role with one selection flag per claim
 * template. POST, PUT and DELETE require Groups.CanManage and go through RoleManager to create a
 * role, rename it and rewrite its claims, or remove it.
 */
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using System.Text.RegularExpressions;
using MelviZa.API.Database.Security;
using MelviZa.API.Database.Security.Models;
using MelviZa.ViewModels.Security;
using MelviZa.Policy;
using MelviZa.API.Security;
using Microsoft.AspNetCore.Authorization;

namespace MelviZa.API.Controllers;

[Authorize]
[ApiController]
[Route("api/identity/roles")]
public partial class RolesController : ControllerBase
{
    private RoleManager<Role> _roleManager { get; }

    private Session _session;
    private readonly SecurityDb db;

    public RolesController(SecurityDb db, RoleManager<Role> roleManager, Session session)
    {
        _roleManager = roleManager;
        _session = session;

        this.db = db ?? throw new ArgumentNullException(nameof(db));
    }

    [GeneratedRegex("\\w{4}\\.(.+)")]
    private static partial Regex ClearNameRegex();

    // Chi ha Tenants.CanManage nell'azienda corrente amministra i ruoli di tutte le aziende
    private bool CanManageTenants() =>
        User.HasClaim(c => c.Type == "Permission" && c.Value == TenantClaimHelper.Compose(_session.TenantId ?? "", "Tenants.CanManage"));

    [HttpGet]
    public async Task<IActionResult> GetAsync()
    {
        var query = db.Roles.AsQueryable();

        // Solo i ruoli dell'azienda corrente, salvo per chi amministra le aziende
        if (!CanManageTenants())
        {
            // The tenant restriction is applied before ApplyFilter, so the client's $filter can
            // only narrow the tenant's roles.
            query = query.Where(r => r.TenantId == _session.TenantId);
        }

        query = query.ApplyFilter(Request.Query);

        // The count is taken after filtering but before ordering and paging, so X-Total-Count
        // reports every matching role, not just the current page.
        int totalCount = await query.CountAsync();

        query = query.ApplyOrderBy(Request.Query, "Name");

        query = query.ApplyPagination(Request.Query);

        var roles = await query.Select(r => new RoleVM()
        {
            Id = r.Id,
            Name = r.Name,
            TenantId = r.TenantId
        }).ToListAsync();

        // Loads the Permission claims of all roles into one lookup, so the loop below runs no
        // query per role. A role with no claims yields an empty sequence.
        var roleClaims = await db.RoleClaims.Where(rc => rc.ClaimType == "Permission").ToLookupAsync(rc => rc.RoleId);

        var claimTemplates = await db.ClaimTemplates.ToListAsync();

        // Every role gets one entry per template, selected or not, so the client receives the full
        // permission matrix.
        foreach (var roleVM in roles)
        {
            foreach (var claim in claimTemplates)
            {
                // A claim matches a template by suffix: a stored value whose text ends with the
                // template name counts as selected.
                var currentClaim = roleClaims[roleVM.Id].FirstOrDefault(c => c.ClaimValue?.EndsWith(claim.Name) == true);

                if (currentClaim != null)
                {
                    roleVM.Claims.Add(new RoleClaimVM()
                    {
                        ClaimId = claim.Id,
                        IsSelected = true
                    });
                }
                else
                {
                    roleVM.Claims.Add(new RoleClaimVM()
                    {
                        ClaimId = claim.Id,
                        IsSelected = false
                    });
                }
            }
        }

        Response.Headers.Add("X-Total-Count", totalCount.ToString());

        return Ok(roles);
    }

    [HttpPost]
    [MelviZaAuthorize(Roles = "Groups.CanManage")]
    public async Task<IActionResult> Post([FromBody] RoleVM viewModel)
    {
        // Without cross-tenant rights, a role can be created only in the caller's current tenant.
        if (!CanManageTenants() && _session.TenantId != viewModel.TenantId)
        {
            return BadRequest("Non è possibile aggiungere un ruolo ad una azienda di cui non si è amministratori.");
        }

        // Id and Name both take the tenant-composed name, so identical names in different tenants
        // produce distinct roles.
        var roleName = TenantClaimHelper.ComposeRole(viewModel.TenantId, viewModel.Name);

        var role = new Role()
        {
            Id = roleName,
            Name = roleName,
            TenantId = viewModel.TenantId
        };

        IdentityResult result = await _roleManager.CreateAsync(role);

        if (!result.Succeeded)
        {
            // A failed create surfaces as an exception listing the identity error descriptions,
            // and no claims are added.
            throw new Exception(string.Join(", ", result.Errors.Select(e => e.Description)));
        }

        foreach (var claim in viewModel.Claims.Where(c => c.IsSelected == true))
        {
            // Each selected template is stored as a Permission claim whose value is composed with
            // the role's tenant.
            await _roleManager.AddClaimAsync(role, new Claim("Permission", TenantClaimHelper.Compose(viewModel.TenantId, claim.ClaimId)));
        }

        return Ok();
    }

    [HttpPut]
    [MelviZaAuthorize(Roles = "Groups.CanManage")]
    public async Task<IActionResult> Put([FromBody] RoleVM viewModel)
    {
        // Commit happens only at the end, so every early return leaves the transaction
        // uncommitted, and the finally block disposes it.
        var transaction = await db.Database.BeginTransactionAsync();

        try
        {
            var role = await _roleManager.FindByIdAsync(viewModel.Id);

            if (role is null)
            {
                return NotFound();
            }

            // For a caller without cross-tenant rights, both the stored tenant and the requested
            // tenant must equal the session tenant, so a role can't be moved to another tenant.
            if (!CanManageTenants() && (_session.TenantId != role.TenantId || _session.TenantId != viewModel.TenantId))
            {
                return BadRequest("Non è possibile modificare un ruolo di una azienda di cui non si è amministratori.");
            }

            // Only Name is recomposed; Id keeps the composed name the role was created with.
            role.Name = TenantClaimHelper.ComposeRole(viewModel.TenantId, viewModel.Name);

            var result = await _roleManager.UpdateAsync(role);

            if (!result.Succeeded)
            {
                return BadRequest(string.Join(", ", result.Errors.Select(e => e.Description)));
            }

            // Every existing claim of the role is removed, whatever its type, and then the
            // selected ones are added again, so the request replaces the whole set.
            var roleClaims = await _roleManager.GetClaimsAsync(role);

            foreach (var claim in roleClaims)
            {
                await _roleManager.RemoveClaimAsync(role, claim);
            }

            foreach (var claim in viewModel.Claims.Where(c => c.IsSelected == true))
            {
                // The claim value joins the tenant and ClaimId with a dot.
                await _roleManager.AddClaimAsync(role, new Claim("Permission", viewModel.TenantId + "." + claim.ClaimId));
            }

            await transaction.CommitAsync();

            return Ok();
        }
        finally
        {
            if (transaction is not null)
            {
                await transaction.DisposeAsync();
            }
        }
    }

    [HttpDelete("{id}")]
    [MelviZaAuthorize(Roles = "Groups.CanManage")]
    public async Task<IActionResult> Delete(string id)
    {
        var role = await _roleManager.FindByIdAsync(id);

        if (role is null)
        {
            return NotFound();
        }
        //protect admin role's deletion atleast via the api
        if (role.Name != null && role.Name.EndsWith("Amministratori"))
        {
            return BadRequest("Non è possibile eliminare il Ruolo Amministratori.");
        }

        // The Amministratori check above runs first, so that role is refused even for callers with
        // cross-tenant rights.
        if (!CanManageTenants() && _session.TenantId != role.TenantId)
        {
            return BadRequest("Non è possibile eliminare un ruolo di una azienda di cui non si è amministratori.");
        }

        await _roleManager.DeleteAsync(role);
        return Ok();
    }


}
