/*
 * Transfer shapes for roles, tenants, users and bulk user import. A role lists claims, each with
 * IsSelected marking whether the role holds it. An import gives one RoleId to a list of users. In
 * a TUtente, DataNascita is kept as text, while UserVM holds a DateTime?.
 */
using MelviZa.API.Database.Security.Models;

namespace MelviZa.ViewModels.Security;

public class RoleVM
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string TenantId { get; set; } = "";
    public List<RoleClaimVM> Claims { get; set; } = [];
}

public class RoleClaimVM
{
    public string ClaimId { get; set; } = "";
    public bool IsSelected { get; set; }
}

public class TenantVM
{
    public string Id { get; set; } = "";
    public string TenantId { get; set; } = "";
    public string Name { get; set; } = "";
}

public class UserRoleVM
{
    public string? Id { get; set; }
    public string? UserName { get; set; }
    public string? RoleId { get; set; }
    public string? Denominazione { get; set; }
    public string? Cognome { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
}

public class UserVM
{
    /// <summary>
    /// A new UserVM already has an id before anything is saved.
    /// </summary>
    public string Id { get; set; } = Global.NewId();
    public string? UserName { get; set; }
    public string? Password { get; set; }
    public string? Email { get; set; }
    public bool EmailConfirmed { get; set; }
    public string? Phone { get; set; }
    public bool PhoneConfirmed { get; set; }
    public bool Disabled { get; set; }
    public string? Foto { get; set; }
    public string? Cognome { get; set; }
    public string? Nome { get; set; }
    public string? Denominazione { get; set; }
    public DateTime? DataNascita { get; set; }
    public string? Residenza { get; set; }
    /// <summary>
    /// Tenant is the database entity itself, not a view model.
    /// </summary>
    public Tenant[] Tenants { get; set; } = [];
}

public class TImportazioneUtenti
{
    public string RoleId { get; set; } = "";
    public List<TUtente> Utenti { get; set; } = [];
}

public class TUtente
{
    public string UserName { get; set; } = "";
    public string? Email { get; set; }
    public string Cognome { get; set; } = "";
    public string Nome { get; set; } = "";
    public string? DataNascita { get; set; }
}
