/*
 * Adds personal data to the Identity user. Column sizes and the date-only birth date are set in
 * SecurityDb.OnModelCreating.
 */
using MelviZa.Models;

namespace MelviZa.API.Database.Security.Models;

public class User : Microsoft.AspNetCore.Identity.IdentityUser, IModel
{
    // dati
    public string Denominazione { get; set; } = "";
    public string Cognome { get; set; } = "";
    public string Nome { get; set; } = "";
    public DateTime? DataNascita { get; set; }
    public string? Foto { get; set; }
    public string Residenza { get; set; } = "";
}
