using MimeKit;

namespace MelviZa.API.Email;

/// <summary>
/// Represent an non-operation email sender.
/// </summary>
class NopEmailSender : IEmailService
{
  /// <summary>
  /// Completes at once without sending, so callers can await it the same as a real sender.
  /// </summary>
  public Task SendEmailAsync(MimeMessage message)
  {
    // intentionally do nothing
    return Task.CompletedTask;
  }
}
