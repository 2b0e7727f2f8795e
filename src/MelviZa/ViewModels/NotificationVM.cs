/*
 * A notification's topic and content for one recipient, by id.
 */
namespace MelviZa.ViewModels;

public class NotificationVM
{
    public string Topic { get; set; } = "";
    public string Content { get; set; } = "";
    public string RecipientId { get; set; } = "";
}
