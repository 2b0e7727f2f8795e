/*
 * Binds the "Email" section and registers the IEmailService. The sender type is chosen from that
 * section each time the service is resolved.
 */
using MelviZa.API.Email;

namespace MelviZa.API.Settings;

static class EmailSettingsEx
{
    public static void ConfigureEmail(this WebApplicationBuilder builder)
    {
        builder.Services.Configure<EmailSettings>(builder.Configuration.GetSection("Email"));

        // The service is transient, so a new sender is built from the bound settings on every
        // resolution.
        builder.Services.AddTransient<IEmailService>(sp =>
        {
            var emailSettings = sp.GetRequiredService<IOptions<EmailSettings>>().Value;

            // Type is compared without regard to case. Any other value, or none, gives a sender
            // that sends nothing, and no error is raised.
            if (emailSettings.Type?.ToLower() == "smtp")
                return new SmtpEmailSender(emailSettings);

            return new NopEmailSender();
        });
    }
}

public class EmailSettings
{
    /// <summary>
    /// Type is required when creating the object in code. When values come from configuration
    /// binding, a missing Type ends up as null and gives the no-op sender.
    /// </summary>
    public required string Type { get; set; }
    public EmailAddress? Sender { get; set; }
    public SmtpSettings? Smtp { get; set; }
}

public class EmailAddress
{
    /// <summary>
    /// Both values default to empty strings rather than null.
    /// </summary>
    public string DisplayName { get; set; } = "";
    public string Address { get; set; } = "";
}

public class SmtpSettings
{
    public required string Host { get; set; }
    public required int Port { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool? EnableSsl { get; set; }
}
