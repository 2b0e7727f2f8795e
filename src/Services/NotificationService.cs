/*
 * Sends a Web Push message to every stored browser subscription of the given users. It also
 * deletes subscriptions that the push service reports as gone. Each database row becomes a
 * PushSubscription, and the message text is the topic and the content joined by a colon.
 */
using MelviZa.API.Database.Security;
using MelviZa.Notifications;
using Lib.Net.Http.WebPush;
using Lib.Net.Http.WebPush.Authentication;
using Microsoft.EntityFrameworkCore;
using System.Net;
using System.Runtime.CompilerServices;

namespace MelviZa.API.Services;

public class NotificationService
{
    SecurityDb db;
    PushServiceClient pushService;

    public NotificationService(SecurityDb db, PushServiceClient pushService)
    {
        this.db = db;
        this.pushService = pushService;
    }

    public async Task NotifyAsync(string topic, string content, params string[] recipients)
    {
        // EF.Constant inlines the recipient ids into the query as constants instead of a
        // parameter. An empty recipients list matches no rows, so nothing is sent.
        await foreach (var row in db.WebPush.AsNoTracking()
            .Where(m => EF.Constant(recipients).Contains(m.UserId))
            .ToAsyncEnumerable())
        {
            // The keys are the subscription's public key and auth secret, copied from the row
            // under the names Web Push expects.
            var subscription = new PushSubscription { Endpoint = row.Endpoint, Keys = new Dictionary<string, string> { ["p256dh"] = row.P256Dh, ["auth"] = row.Auth } };

            var message = new PushMessage($"{topic}: {content}");

            try
            {
                await pushService.RequestPushMessageDeliveryAsync(subscription, message, CancellationToken.None);
            }
            catch (PushServiceClientException ex) when (
                ex.StatusCode == HttpStatusCode.NotFound ||   // 404 → endpoint non valido
                ex.StatusCode == HttpStatusCode.Gone          // 410 → endpoint scaduto
            )
            {
                // The row was read without tracking. Remove attaches it as Deleted, and the actual
                // delete waits for SaveChangesAsync. Any other push error ends the loop before the
                // save.
                db.WebPush.Remove(row);
            }
        }
        // All removals are saved together in one call after every subscription has been tried.
        await db.SaveChangesAsync();
    }

}
