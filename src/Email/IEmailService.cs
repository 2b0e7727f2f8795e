using MimeKit;

namespace MelviZa.API.Email
{

    /// <summary>
    /// Define a contract to send an email
    /// </summary>
    public interface IEmailService
    {

        /// <summary>
        /// Send an email
        /// </summary>
        /// <param name="message">Message to send</param>
        Task SendEmailAsync(MimeMessage message);

    }

}
