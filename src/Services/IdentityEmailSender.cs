/*
 * Sends the e-mails ASP.NET Core Identity asks for through the shared IEmailService. Each
 * supported call builds a short Italian HTML body that greets the user by Denominazione. A shared
 * helper then wraps that body and a subject into a MimeMessage for delivery.
 */
using MelviZa.API.Database.Security.Models;
using MelviZa.API.Email;
using Microsoft.AspNetCore.Identity;
using MimeKit;

namespace MelviZa.API.Services;

public sealed class IdentityEmailSender : IEmailSender<User>
{
    /// <summary>
    /// This service is injected and used for every message this class sends.
    /// </summary>
    IEmailService emailService;


    public IdentityEmailSender(IEmailService emailService)
    {
        this.emailService = emailService;
    }

    /// <summary>
    /// The confirmation link and the reset code are sent by e-mail. The reset link flow, which
    /// the Identity endpoints don't use, throws.
    /// </summary>
    public Task SendConfirmationLinkAsync(User user, string email, string confirmationLink)
    {
        var body = $"Ciao {user.Denominazione}, Utilizza il seguente link per confermare la tua email: <a href=\"{confirmationLink}\">{confirmationLink}</a>";
        return SendEmailAsync("Conferma Email", email, body);
    }
    public Task SendPasswordResetLinkAsync(User user, string email, string resetLink) => throw new NotSupportedException();

    public Task SendPasswordResetCodeAsync(User user, string email, string resetCode)   // usato se usi i codici
    {
        // This text goes out with the code produced by whichever provider is set as the password
        // reset provider.
        var body = $"Ciao {user.Denominazione}, Utilizza il seguente codice per resettare la tua password: {resetCode}";
        return SendEmailAsync("Reset Password", email, body);
    }

    async Task SendEmailAsync(string subject, string to, string body)
    {
        var email = new MimeMessage();
        // The display name is set to the address itself, because only the address is available
        // here.
        email.To.Add(new MailboxAddress(to, to));
        email.Subject = subject;
        // The body is sent as HTML, so the confirmation link appears as a clickable anchor. No
        // From address is added to the message here.
        email.Body = new TextPart(MimeKit.Text.TextFormat.Html) { Text = body };

        await emailService.SendEmailAsync(email);
    }
}
