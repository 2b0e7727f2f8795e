/*
 * Exposes HTTP endpoints for reading and editing the caller's own profile, listing users with
 * query-string filtering, paging and their tenants, creating, updating and deleting users,
 * re-sending confirmation or reset tokens by email, and bulk-importing users into a role. Reads of
 * the profile and the list map User entities to UserVM, while writes go through UserManager so
 * Identity validation runs. Post and ImportCsv wrap their work in a SecurityDb transaction that is
 * committed only at the end. Any exception thrown inside it leaves the transaction uncommitted
 * when it is disposed, so EF Core rolls back.
 */
using System.Linq.Expressions;
using System.Net;
using System.Text;
using MelviZa.ViewModels.Security;
using Community.OData.Linq;
using MelviZa.API.Database.Security.Models;
using MelviZa.API.Email;
using MelviZa.Extensions;
using MelviZa.Policy;
using MelviZa.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MimeKit;

namespace MelviZa.API.Controllers;

[Authorize]
[ApiController]
[Route("api/identity/users")]
public class UsersController(
    Database.Security.SecurityDb db,
    UserManager<User> userManager,
    RoleManager<Role> roleManager,
    IEmailService emailService)
  : ControllerBase
{
  private readonly Database.Security.SecurityDb _db = db;
  private readonly UserManager<User> _userManager = userManager;
  private readonly RoleManager<Role> _roleManager = roleManager;
  private readonly IEmailService _emailService = emailService;

  #region profile

  [HttpGet("me")]
  public async Task<IActionResult> GetMeAsync()
  {
    // GetUserAsync resolves the entity from the authenticated principal's id claim. It yields null
    // when no stored user matches, which becomes a 404.
    var me = await _userManager.GetUserAsync(User);
    if (me == null)
      return NotFound();

    return Ok(new UserVM
    {
      UserName = me.UserName ?? "",
      Cognome = me.Cognome,
      Nome = me.Nome,
      Denominazione = me.Denominazione,
      DataNascita = me.DataNascita,
      Email = me.Email ?? "",
      Foto = me.Foto,
      Phone = me.PhoneNumber ?? "",
      Residenza = me.Residenza
    });
  }

  [HttpPatch("me")]
  public async Task<IActionResult> PatchMeAsync([FromBody] UserVM user)
  {
    // Only name, birth date, photo and residence are taken from the body below. Username, email
    // and phone stay as stored.
    var me = await _userManager.GetUserAsync(User);
    if (me == null)
      return NotFound();

    // Aggiorna solo i campi modificabili dal profilo personale
    me.Cognome = user.Cognome ?? "";
    me.Nome = user.Nome ?? "";
    // Built from the raw request values, not the defaulted ones above. For example, Cognome "X"
    // and Nome "Y" give "X Y".
    me.Denominazione = user.Cognome + " " + user.Nome;
    me.DataNascita = user.DataNascita;
    me.Foto = user.Foto;
    me.Residenza = user.Residenza ?? "";

    var result = await _userManager.UpdateAsync(me);
    if (!result.Succeeded)
      return BadRequest(string.Join(",", result.Errors.Select(e => e.Code + ": " + e.Description)));

    return Ok(new UserVM
    {
      UserName = me.UserName ?? "",
      Cognome = me.Cognome,
      Nome = me.Nome,
      Denominazione = me.Denominazione,
      DataNascita = me.DataNascita,
      Email = me.Email ?? "",
      Foto = me.Foto,
      Phone = me.PhoneNumber ?? "",
      Residenza = me.Residenza
    });
  }

  #endregion

  #region list

  /// <summary>
  /// Ritorna la lista di tutti gli utenti
  /// </summary>
  [HttpGet]
  public async Task<IActionResult> GetAsync()
  {
    // The filter, count, ordering and paging below all compose on this one IQueryable, so they run
    // in the database.
    var qry = _db.Set<User>().AsQueryable();
    qry = ControllerEx.ApplyFilter(qry, Request.Query, null);

    // nascondi utenti protetti
    if (!User.HasClaim(c => c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role" && c.Value == "SA"))
      qry = qry.Where(u => u.UserName != "SA");
    if (!User.HasClaim(c => c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role" && (c.Value == "SA" || c.Value == "Admin")))
      qry = qry.Where(u => u.UserName != "SA" && u.UserName != "Admin");

    // se richiesto applica filtro su claims utenti
    if (Request.Query.TryGetValue("$claims", out var claims))
    {
      // Only the first $claims value is used. A user matches if one of their roles has a role
      // claim with that value, or they hold it as a direct user claim.
      string claim = claims[0];
      var qry_roles = _db.RoleClaims.Join(_db.UserRoles, rc => rc.RoleId, ur => ur.RoleId, (rc, ur) => new { rc, ur }).Where(h => h.rc.ClaimValue == claim).Select(h => h.ur.UserId);
      var qry_users = _db.UserClaims.Where(uc => uc.ClaimValue == claim).Select(uc => uc.UserId);
      qry = qry.Where(user => qry_roles.Contains(user.Id) || qry_users.Contains(user.Id));
    }

    // Counted before ordering and paging, so inlinecount is the total of filtered rows, not the
    // page size.
    int count = await qry.CountAsync();

    // ordina e applica paginazione
    qry = ControllerEx.ApplyOrderBy(qry, Request.Query, "UserName");
    qry = ControllerEx.ApplyPagination(qry, Request.Query);

    var users = await qry.Select(user => new
    {
      user.Id,
      user.UserName,
      user.Email,
      user.EmailConfirmed,
      Phone = user.PhoneNumber,
      PhoneConfirmed = user.PhoneNumberConfirmed,
      Disabled = user.LockoutEnd != null,
      user.Denominazione,
      user.Cognome,
      user.Nome,
      user.DataNascita,
      user.Residenza
    })
    .ToListAsync();

    // carica i tenant una sola volta per tutti gli utenti
    var userIds = users.Select(u => u.Id).ToList();
    // This join of tenants, roles and user roles is loaded for every user. It is narrowed to the
    // current page in memory below.
    var tenantRows = await _db.Set<Tenant>()
      .Join(_db.Set<Role>(), t => t.TenantId, r => r.TenantId, (t, r) => new { t, r })
      .Join(_db.UserRoles, x => x.r.Id, ur => ur.RoleId, (x, ur) => new { x.t, ur.UserId })
      .ToListAsync();

    var tenantsByUser = tenantRows
      .Where(x => userIds.Contains(x.UserId))
      .GroupBy(x => x.UserId)
      .ToDictionary(g => g.Key, g => g.Select(x => x.t).Distinct().ToArray());

    var data = users.Select(u => new
    {
      u.Id,
      u.UserName,
      u.Email,
      u.EmailConfirmed,
      u.Phone,
      u.PhoneConfirmed,
      u.Disabled,
      u.Denominazione,
      u.Cognome,
      u.Nome,
      u.DataNascita,
      u.Residenza,
      Tenants = tenantsByUser.TryGetValue(u.Id, out var t) ? t : Array.Empty<Tenant>()
    });

    var cursor = data.ToCursor(r => MapToEx.MapTo<UserVM>(r, null, null, null));

#pragma warning disable CS0618
    // With $inlinecount the page is wrapped as { results, inlinecount }. Otherwise the cursor is
    // returned bare.
    return Ok(
    Request.Query.Keys.Contains("$inlinecount") ? new
    {
      results = cursor,
      inlinecount = count
    } :
    cursor
    );
#pragma warning restore CS0618
  }

  #endregion

  #region crud

  /// <summary>
  /// Crea un nuovo utente
  /// </summary>
  [HttpPost]
  [MelviZaAuthorize(Roles = "Users.CanManage")]
  public async Task<IActionResult> Post([FromBody] UserVM viewModel)
  {
    var transaction = await _db.Database.BeginTransactionAsync();
    try
    {
      // Validation failures throw rather than return. The finally block then disposes the
      // uncommitted transaction.
      if (string.IsNullOrWhiteSpace(viewModel.Email))
        throw new Exception("Email obbligatoria");

      // A blank password is replaced by one from Global.NewPassword.
      if (string.IsNullOrWhiteSpace(viewModel.Password))
        viewModel.Password = Global.NewPassword(8, true, true, true, true);

      var user = new User
      {
        Id = viewModel.Id,
        UserName = viewModel.UserName,
        Email = viewModel.Email,
        EmailConfirmed = viewModel.EmailConfirmed,
        PhoneNumber = viewModel.Phone,
        PhoneNumberConfirmed = viewModel.PhoneConfirmed,
        LockoutEnabled = true,
        LockoutEnd = viewModel.Disabled ? DateTime.MaxValue : null,
        Foto = viewModel.Foto,
        Denominazione = viewModel.Cognome + " " + viewModel.Nome,
        Cognome = viewModel.Cognome ?? "",
        Nome = viewModel.Nome ?? "",
        DataNascita = viewModel.DataNascita,
        Residenza = viewModel.Residenza ?? ""
      };

      // Create
      var result = await _userManager.CreateAsync(user);
      if (!result.Succeeded)
        throw new Exception(string.Join(",", result.Errors.Select(e => e.Code + ": " + e.Description)));

      // The password is added after creation, so a failure here throws and rolls back the created
      // row.
      result = await _userManager.AddPasswordAsync(user, viewModel.Password);
      if (!result.Succeeded)
        throw new Exception(string.Join(",", result.Errors.Select(e => e.Code + ": " + e.Description)));

      // Cleared so the returned view model does not carry the password back.
      viewModel.Password = "";
      await transaction.CommitAsync();
      return Ok(viewModel);
    }
    finally
    {
      if (transaction != null)
        await transaction.DisposeAsync();
    }
  }

  /// <summary>
  /// Effettua la modifica dell'utente
  /// </summary>
  [HttpPut]
  [MelviZaAuthorize(Roles = "Users.CanManage")]
  public async Task<IActionResult> Put([FromBody] UserVM viewModel)
  {
    // Put has no transaction. Each UserManager call below saves on its own.
    User? user = await _userManager.FindByIdAsync(viewModel.Id);
    if (user == null)
      return NotFound();

    if (!string.IsNullOrWhiteSpace(viewModel.Password))
    {
      // La nuova password viene validata prima di togliere quella attuale
      foreach (var validator in _userManager.PasswordValidators)
      {
        var valid = await validator.ValidateAsync(_userManager, user, viewModel.Password);
        if (!valid.Succeeded)
          return BadRequest(string.Join(",", valid.Errors.Select(e => e.Code + ": " + e.Description)));
      }

      // The password is swapped before the profile fields are saved. A later UpdateAsync failure
      // therefore still leaves the new password in place.
      var res = await _userManager.RemovePasswordAsync(user);
      if (!res.Succeeded)
        return BadRequest(string.Join(",", res.Errors.Select(e => e.Code + ": " + e.Description)));

      res = await _userManager.AddPasswordAsync(user, viewModel.Password);
      if (!res.Succeeded)
        return BadRequest(string.Join(",", res.Errors.Select(e => e.Code + ": " + e.Description)));
    }

    user.Email = viewModel.Email;
    user.UserName = viewModel.UserName;
    user.EmailConfirmed = viewModel.EmailConfirmed;
    user.PhoneNumber = viewModel.Phone;
    user.PhoneNumberConfirmed = viewModel.PhoneConfirmed;
    // Disabling here sets a fixed lockout date rather than DateTime.MaxValue. Enabling clears it
    // to null.
    user.LockoutEnd = viewModel.Disabled ? new DateTime(2100, 1, 1) : null;
    user.Foto = viewModel.Foto;
    user.Denominazione = viewModel.Cognome + " " + viewModel.Nome;
    user.Cognome = viewModel.Cognome ?? "";
    user.Nome = viewModel.Nome ?? "";
    user.Residenza = viewModel.Residenza ?? "";
    user.DataNascita = viewModel.DataNascita;

    // UpdateAsync runs Identity's user validators, for example on username and email uniqueness.
    var result = await _userManager.UpdateAsync(user);
    if (!result.Succeeded)
      return BadRequest(string.Join(",", result.Errors.Select(e => e.Code + ": " + e.Description)));

    viewModel.Password = "";
    return Ok(viewModel);
  }

  /// <summary>
  /// Cancella l'utente
  /// </summary>
  [HttpDelete("{id}")]
  [MelviZaAuthorize(Roles = "Users.CanManage")]
  public async Task<IActionResult> Delete(string id)
  {
    // The id is the Identity key string from the route.
    User? user = await _userManager.FindByIdAsync(id);
    if (user == null)
      return NotFound();

    var result = await _userManager.DeleteAsync(user);
    if (!result.Succeeded)
      return BadRequest(string.Join(",", result.Errors.Select(e => e.Code + ": " + e.Description)));

    return Ok();
  }

  /// <summary>
  /// Re-invia il token di attivazione dell'account se l'utente non ha ancora confermato la propria email
  /// In caso contrario invia il token di reset della password
  /// </summary>
  [HttpPost("administration/re-send-token/{id}")]
  [MelviZaAuthorize(Roles = "Users.CanManage")]
  public async Task<IActionResult> ResendTokenAsync(string id)
  {
    User? user = await _userManager.FindByIdAsync(id);
    if (user == null)
      return NotFound();

    if (string.IsNullOrWhiteSpace(user.Email))
      return BadRequest("L'utente non ha un indirizzo email configurato.");

    // Unconfirmed accounts get a confirmation token. Only confirmed accounts fall through to the
    // password reset branch.
    if (!user.EmailConfirmed)
    {
      string token = await _userManager.GenerateEmailConfirmationTokenAsync(user);
      StringBuilder txt = new StringBuilder(8_192);
      // The name is HTML-encoded because the body is sent as HTML. The token itself is inserted as
      // generated.
      txt.AppendLine($"Ciao, {WebUtility.HtmlEncode(user.Denominazione)}");
      txt.AppendLine($"Utilizza il seguente codice per confermare la tua email: {token}");

      await _emailService.SendEmailAsync(new MimeMessage()
      {
        To = { new MailboxAddress(user.Denominazione, user.Email) },
        Subject = Global.AppName + " - Attivazione account",
        Body = new TextPart(MimeKit.Text.TextFormat.Html)
        {
          Text = txt.ToString()
        }
      });
      return Ok("Token di attivazione inviato con successo.");
    }

    // Reached only when the email is already confirmed.
    string tokenReset = await _userManager.GeneratePasswordResetTokenAsync(user);

    await _emailService.SendEmailAsync(new MimeKit.MimeMessage()
    {
      To = { new MailboxAddress(user.Denominazione, user.Email) },
      Subject = "Reset Password",
      Body = new TextPart(MimeKit.Text.TextFormat.Html)
      {
        Text = $"Ciao {WebUtility.HtmlEncode(user.Denominazione)}, " +
            $"Utilizza il seguente codice per resettare la tua password: {tokenReset}"
      }
    });

    return Ok("Token di reset password inviato con successo.");
  }


  #endregion

  #region import
  /// <summary>
  /// Importaziuone degli utenti gia' censiti
  /// </summary>
  [HttpPost("import-csv")]
  [MelviZaAuthorize(Roles = "Users.CanManage")]
  public async Task<IActionResult> ImportCsv([FromBody] TImportazioneUtenti tracciato)
  {
    // All imported users and role assignments share this transaction, so one failure leaves none
    // of them stored.
    var transaction = await _db.Database.BeginTransactionAsync();

    try
    {
      var role = await _roleManager.FindByIdAsync(tracciato.RoleId);
      // Returning here skips the commit, and the disposal in finally rolls back.
      if (role == null) return NotFound();

      foreach (TUtente utente in tracciato.Utenti)
      {
        // Users are matched by username. An existing user keeps their stored fields and is only
        // added to the role.
        User? user = await _userManager.FindByNameAsync(utente.UserName);
        if (user == null)
        {
          user = new User
          {
            UserName = utente.UserName,
            Email = utente.Email,
            Denominazione = !string.IsNullOrWhiteSpace(utente.Cognome) || !string.IsNullOrWhiteSpace(utente.Nome)
              ? (utente.Cognome + " " + utente.Nome).Trim()
              : "",
            Cognome = utente.Cognome,
            Nome = utente.Nome,
            DataNascita = DateTime.TryParse(utente.DataNascita, out DateTime dt) ? dt : null
          };

          // Imported users are created without a password.
          var createResult = await _userManager.CreateAsync(user);
          if (!createResult.Succeeded)
            throw new Exception(string.Join(", ", createResult.Errors.Select(e => e.Description)));
        }

        // The role is checked first so that re-importing a user already in the role is skipped.
        var isInRoleResult = await _userManager.IsInRoleAsync(user, role.Name!);
        if (!isInRoleResult)
        {
          var addResult = await _userManager.AddToRoleAsync(user, role.Name!);
          if (!addResult.Succeeded)
            throw new Exception(string.Join(", ", addResult.Errors.Select(e => e.Description)));
        }
      }

      await transaction.CommitAsync();
      return Ok();
    }
    finally
    {
      if (transaction != null)
        await transaction.DisposeAsync();
    }
  }
  #endregion
}
