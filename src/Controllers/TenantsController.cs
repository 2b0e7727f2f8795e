/*
 * Serves tenant management over HTTP: listing, creating, renaming and deleting tenants, with each
 * tenant tied to roles whose ids begin with its TenantId. Listing limits ordinary users to tenants
 * where they hold a role, then applies OData-style query options from the query string. Creation
 * runs under a static keyed semaphore and a database transaction. It derives the next hexadecimal
 * id, then creates the tenant's administrator role with permission claims and adds the SA and
 * Admin users to it. Deletion removes the tenant and every role whose id has the tenant's prefix.
 */
using Community.OData.Linq;
using MelviZa;
using MelviZa.API.Database.Security;
using MelviZa.API.Database.Security.Models;
using MelviZa.Collections;
using MelviZa.Policy;
using MelviZa.ViewModels.Security;
using Mapster;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Identity.Client;
using MimeKit;
using MimeKit.Text;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;

namespace MelviZa.API.Controllers
{
  [Authorize]
  [ApiController]
  [Route("api/identity/tenants")]
  public class TenantsController : ControllerBase
  {
    private UserManager<User> userManager;
    private const string CreateTenantKey = "tenants:create";

    private readonly SecurityDb db;
    private readonly RoleManager<Role> roleManager;

    public TenantsController(SecurityDb db, UserManager<User> userManager, RoleManager<Role> roleManager)
    {
      this.userManager = userManager;

      this.db = db ?? throw new ArgumentNullException(nameof(db));
      this.roleManager = roleManager ?? throw new ArgumentNullException(nameof(roleManager));
    }

    [HttpGet]
    public async Task<IActionResult> Get()
    {
      HttpRequest request = Request;
      IQueryable<Tenant> query = db.Set<Tenant>().AsQueryable();

      // Filtra per utente se non SA o Admin
      if (User.Identity?.Name is not ("SA" or "Admin"))
      {
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);

        // A tenant is kept when any role with its TenantId is linked in UserRoles to the caller's
        // NameIdentifier claim.
        query = query.Where(t =>
            // Verifica se l'utente ha un ruolo del tenant tramite join con UserRoles e Roles
            db.Roles
            .Join(
                    db.UserRoles,
                    r => r.Id,
                    ur => ur.RoleId,
                    (r, ur) => new { r, ur }
                )
                .Where(x =>
                    x.r.TenantId == t.TenantId &&
                    x.ur.UserId == userId
                )
                .Select(x => 1)
                .Any()
        );
      }

      query = query.ApplyFilter(request.Query);
      // The count is taken after filtering but before ordering and paging, so it is the total
      // number of matches rather than the size of the page.
      int count = await query.CountAsync();
      query = query.ApplyOrderBy(request.Query, "Name");

      query = query.ApplyPagination(request.Query);

      var items = await query.ToCursorAsync<TenantVM>();


      // With $inlinecount the items are wrapped together with the total; otherwise the bare page
      // is returned.
      return Ok(request.Query.Keys.Contains("$inlinecount") ? new { Items = items, count } : items);
    }

    [HttpPost]
    [MelviZaAuthorize(Roles = "Tenants.CanManage")]
    public async Task<IActionResult> Post([FromBody] TenantVM viewModel)
    {
      // The pool is static, so this key serializes id allocation across all requests in the
      // process, which keeps two creations from reading the same last id.
      using (await semaphorePool.WaitAsync(CreateTenantKey))
      {
        var transaction = await db.Database.BeginTransactionAsync();
        try
        {
          var tenant = viewModel.Adapt<Tenant>();
          // The highest existing id is read as hexadecimal, with "A000" when there are no tenants;
          // an empty table gives 0xA000 + 1, which is stored as "A001".
          var lastId = await db.Set<Tenant>().OrderByDescending(t => t.TenantId).Select(t => t.TenantId).FirstOrDefaultAsync() ?? "A000";
          var newId = int.Parse(lastId, System.Globalization.NumberStyles.HexNumber) + 1;
          // Returning here leaves the transaction uncommitted, and the finally block disposes of
          // it.
          if (newId > 0xffff)
            return BadRequest(new { Message = "Numero massimo di aziende raggiunto." });
          lastId = newId.ToString("X");
          tenant.Id = lastId;
          tenant.TenantId =lastId;

          db.Add(tenant);

          // Crea principale per il tenant
          string roleId = tenant.TenantId + ".Amministratori";
          var role = new Role { Id = roleId, Name = roleId, TenantId = tenant.TenantId };
          await roleManager.CreateAsync(role);

          // Every template with target "Permission" becomes a claim of that type whose value is
          // prefixed with the tenant id, for example "A001." followed by the template name.
          foreach (var template in await db.Set<ClaimTemplate>().Where(c => c.Target == "Permission").ToArrayAsync())
            await roleManager.AddClaimAsync(role, new Claim(template.Target, tenant.TenantId + "." + template.Name));

          // Aggiungi utente SA e Admin a principale

          User user = await userManager.FindByNameAsync("SA");
          if (user is not null)
            await userManager.AddToRoleAsync(user, roleId);
          user = await userManager.FindByNameAsync("Admin");
          if (user is not null)
            await userManager.AddToRoleAsync(user, roleId);

          await db.SaveChangesAsync();
          await transaction.CommitAsync();
          // The id is queued only after the commit succeeds.
          Global.TenantsQueue.Enqueue(tenant.TenantId);
          return Ok(viewModel);
        }
        finally
        {
          if (transaction is not null)
            await transaction.DisposeAsync();
        }
      }
    }

    [HttpPut]
    [MelviZaAuthorize(Roles = "Tenants.CanManage")]
    public async Task<IActionResult> Put([FromBody] TenantVM viewModel)
    {
      Tenant tenant = await db.FindAsync<Tenant>(viewModel.Id);
      if (tenant == null)
      {
        return NotFound();
      }

      // Only the name is copied; other view-model fields are ignored.
      tenant.Name = viewModel.Name;
      await db.SaveChangesAsync();
      return Ok(viewModel);
    }

    [HttpDelete("{id}")]
    [MelviZaAuthorize(Roles = "Tenants.CanManage")]
    public async Task<IActionResult> Delete(string id)
    {
      Tenant tenant = await db.FindAsync<Tenant>(id);
      if (tenant == null)
      {
        return NotFound();
      }

      db.Remove(tenant);

      // Cancella tutti i ruoli associati al tenant
      foreach (Role role in await roleManager.Roles.Where(r => r.Id.StartsWith(tenant.TenantId + ".")).ToArrayAsync())
        await roleManager.DeleteAsync(role);

      await db.SaveChangesAsync();
      return Ok();
    }

    private static readonly SemaphoreSlimPool semaphorePool = new();
  }
}
