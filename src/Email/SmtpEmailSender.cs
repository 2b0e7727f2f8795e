/*
 * Sends a MimeMessage over SMTP using the host, port, SSL flag and credentials from EmailSettings.
 * It connects, authenticates, fills in a missing sender from the Sender settings, sends the
 * message, then disconnects.
 */
using MelviZa.API.Settings;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace MelviZa.API.Email;

/// <summary>
/// Represent a SMTP email sender.
/// </summary>
public sealed class SmtpEmailSender : IEmailService
{
  private readonly EmailSettings settings;
  public SmtpEmailSender(EmailSettings settings)
  {
    this.settings = settings;
  }

  public async Task SendEmailAsync(MimeMessage message)
  {
    // When no Smtp section is configured, the message is dropped without error and the task
    // completes.
    if (settings.Smtp is null)
      return;

    using var smtp = new SmtpClient();
    await smtp.ConnectAsync(settings.Smtp.Host, settings.Smtp.Port, settings.Smtp.EnableSsl ?? false);
    await smtp.AuthenticateAsync(settings.Smtp.Username, settings.Smtp.Password);

    // From is not specified
    if (message.From.Count == 0)
      message.From.Add(new MailboxAddress(settings.Sender?.DisplayName, settings.Sender?.Address ?? ""));

    await smtp.SendAsync(message);
    await smtp.DisconnectAsync(true);
  }
}
