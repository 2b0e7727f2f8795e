using MelviZa.API.Database.Security.Models;
using MelviZa.API.Email;
using Microsoft.AspNetCore.Identity;
using MimeKit;

namespace MelviZa.API.Services;

public sealed class IdentityEmailSender : IEmailSender<User>
{
    IEmailService emailService;


    public IdentityEmailSender(IEmailService emailService)
    {
        this.emailService = emailService;
    }

    /// <summary>
    /// Only code-based flows are served. Link flows reaching these methods throw.
    /// </summary>
    public Task SendConfirmationLinkAsync(User user, string email, string confirmationLink) => throw new NotSupportedException();
    public Task SendPasswordResetLinkAsync(User user, string email, string resetLink) => throw new NotSupportedException();

    public Task SendPasswordResetCodeAsync(User user, string email, string resetCode)   // usato se usi i codici
    {
        var body = $"Ciao {user.Denominazione}, Utilizza il seguente codice per resettare la tua password: {resetCode}";
        return SendEmailAsync("Reset Password", email, body);
    }

    async Task SendEmailAsync(string subject, string to, string body)
    {
        var email = new MimeMessage();
        // The address doubles as the display name.
        email.To.Add(new MailboxAddress(to, to));
        email.Subject = subject;
        // The body is sent as HTML.
        email.Body = new TextPart(MimeKit.Text.TextFormat.Html) { Text = body };

        await emailService.SendEmailAsync(email);
    }
}
