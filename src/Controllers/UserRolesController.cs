/*
 * An ASP.NET Core API that lists, adds and removes user-to-role memberships. GET joins role links
 * with users, narrows them by role and by the caller's name, and applies the query-string filter,
 * order and paging helpers. It gives each row an Id that Base64-encodes "UserName|RoleId". DELETE
 * decodes that same Id to find the user and role. POST adds a membership by role name, then emails
 * the user a confirmation token that names the role's tenant.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MelviZa.API.Database.Security;
using MelviZa.API.Email;
using MelviZa.Policy;
using MelviZa.ViewModels;
using MelviZa.ViewModels.Security;
using Mapster;

namespace MelviZa.API.Controllers;

[Authorize]
[ApiController, Route("api/identity/user-roles")]
public class UserRolesController : ControllerBase
{
    private Microsoft.AspNetCore.Identity.UserManager<MelviZa.API.Database.Security.Models.User> _userManager;
    private Microsoft.AspNetCore.Identity.RoleManager<MelviZa.API.Database.Security.Models.Role> _roleManager;
    private MelviZa.API.Email.IEmailService _emailService;
    private readonly SecurityDb db;

    public UserRolesController(SecurityDb db,
        Microsoft.AspNetCore.Identity.UserManager<MelviZa.API.Database.Security.Models.User> userManager, 
        Microsoft.AspNetCore.Identity.RoleManager<MelviZa.API.Database.Security.Models.Role> roleManager, MelviZa.API.Email.IEmailService emailService)
    {
        this._userManager = userManager;
        this._roleManager = roleManager;
        this._emailService = emailService;
        // Only the database context is checked for null; the Identity managers and email service
        // are stored as given.
        this.db = db ?? throw new ArgumentNullException(nameof(db));
    }

    [HttpGet]
    public async Task<IActionResult> GetAsync()
    {
        var odataParams = Request.Query;
        var userRoles = db.UserRoles.AsQueryable();
        var users = db.Users.AsQueryable();
        // "$roleId" is read separately from the generic filter. Only its first value is used, so
        // "?$roleId=7&$roleId=8" keeps links to role 7 only.
        if(odataParams.TryGetValue("$roleId", out var roleId))
        {
            var roleIdValue = roleId.FirstOrDefault();
            userRoles = userRoles.Where(r => r.RoleId == roleIdValue);
        }
        // The two filters together give three tiers. "SA" sees every user, "Admin" sees all but
        // "SA", and any other caller sees neither account.
        if (User.Identity != null && User.Identity.Name != "SA")
        {
            users = users.Where(u => u.UserName != "SA");
        }
        if (User.Identity != null && User.Identity.Name != "SA" && User.Identity.Name != "Admin")
        {
            users = users.Where(u => u.UserName != "SA" && u.UserName != "Admin");
        }
        // The generic filter is applied to users before the join, so it can only match user
        // columns, not RoleId.
        users = users.ApplyFilter(odataParams, null);
        var query = userRoles.Join(users, ur => ur.UserId, u => u.Id, (ur, u) => new
        {
            u.Denominazione,
            u.Cognome,
            u.UserName,
            u.Email,
            u.PhoneNumber,
            ur.RoleId
        });

        // The count is taken before ordering and paging, so it is the total number of matching
        // rows, not the size of the returned page.
        int count = await query.CountAsync();

        query = query.ApplyOrderBy(odataParams, "Denominazione");
        query = query.ApplyPagination(odataParams);
        var result = await query.ToCursorAsync<UserRoleVM>();
        foreach (var item in result)
        {
            // The Id is rebuilt in memory after the query because it is not a stored column.
            // Delete splits it on '|' to undo the encoding.
            item.Id = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{item.UserName}|{item.RoleId}"));
        }
        // Any "$inlinecount" key, whatever its value, wraps the page as { value, count };
        // otherwise the bare list is returned.
        return Ok(odataParams.Keys.Contains("$inlinecount") ? new { value = result, count } : result);
    }

    [HttpPost]
    [MelviZaAuthorize(Roles = nameof(RoleEnum.Groups) + "." + nameof(RoleAttributeEnum.CanManage))]

    public async Task<IActionResult> Post([FromBody] UserRoleVM viewModel)
    {
        if (string.IsNullOrWhiteSpace(viewModel.UserName))
        {
                return BadRequest("Nome Utente Obbligatorio");
        }
        var user = await _userManager.FindByNameAsync(viewModel.UserName!);
        if (user == null || string.IsNullOrWhiteSpace(user.Email))
        {
                return NotFound($"Utente `{viewModel.UserName}` non trovato o email errata.");
        }
        var role = await _roleManager.FindByIdAsync(viewModel.RoleId!);
        if (role == null)
        {
                return NotFound($"Ruolo `{viewModel.RoleId}` non trovato.");
        }

        // The tenant is needed only for the email text, yet a missing tenant returns 404 before
        // the membership is added.
        var tenant = await db.Set<MelviZa.API.Database.Security.Models.Tenant>().FirstOrDefaultAsync(t => t.TenantId == role.TenantId);

        if (tenant == null)
        {
                return NotFound($"Azienda `{role.TenantId}` non trovata.");
        }

        // Identity adds the membership by role name, which is why the role was first loaded by id.
        var result = await _userManager.AddToRoleAsync(user, role.Name!);
        if (!result.Succeeded)
        {
                return BadRequest(string.Join(", ", result.Errors.Select(e => e.Description)));
        }
        // The membership is already saved at this point, so a failure in token generation or
        // sending leaves the user in the role.
        var emailConfirmationToken = await _userManager.GenerateEmailConfirmationTokenAsync(user);

        var message = new System.Text.StringBuilder(8192);
        message.AppendLine($"Ciao, {user.Denominazione}");
        message.AppendLine($"Sei stato invitato a collaborare con {tenant.Name}");
        message.AppendLine($"Utilizza il seguente codice numerico {emailConfirmationToken} per confermare la tua email");
        message.AppendLine("");
        message.AppendLine($"{Request.Scheme}://{Request.Host}");
        var mailMessage = new MimeKit.MimeMessage();
        {
            mailMessage.To.Add(new MimeKit.MailboxAddress(user.Denominazione, user.Email));
            mailMessage.Subject = $"{tenant.Name} ti ha invitato a collaborare, {user.Denominazione}";
            mailMessage.Body = new MimeKit.TextPart(MimeKit.Text.TextFormat.Plain)
            {
                Text = message.ToString()
            };
        }
        await _emailService.SendEmailAsync(mailMessage);

        return Ok();
    }

    [HttpDelete("{id}")]
    [MelviZaAuthorize(Roles = nameof(RoleEnum.Groups) + "." + nameof(RoleAttributeEnum.CanManage))]

    public async Task<IActionResult> Delete(string id)
    {
        // Input that is not valid Base64 makes Convert.FromBase64String throw instead of returning
        // BadRequest.
        id = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(id));
        var vals = id.Split([ '|' ]);
        // A user name or role id containing '|' splits into more than two parts and is rejected.
        if (vals.Length != 2) return BadRequest();
        var user = await _userManager.FindByNameAsync(vals[0]!);
        if (user == null) return NotFound();
        var role = await _roleManager.FindByIdAsync(vals[1]!);
        if (role?.Name == null) return NotFound();
        // The check covers only the caller's own membership, so another user can still be removed
        // from an "Amministratori" role.
        if (user.UserName == User.Identity?.Name && role.Name.EndsWith("Amministratori"))
        {
            return BadRequest("Non è possibile togliersi dal gruppo amministratori");
        }
        var result = await _userManager.RemoveFromRoleAsync(user, role.Name);
        if (!result.Succeeded) return BadRequest(string.Join(", ", result.Errors.Select(e => e.Description)));
        return Ok();
    }
}
