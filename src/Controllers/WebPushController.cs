/*
 * Serves authenticated push endpoints under api/push: it returns the configured VAPID public key,
 * sends a notification through NotificationService, and stores the caller's push subscription.
 * Subscribing deletes the caller's earlier subscriptions and adds the new one in a single
 * SaveChangesAsync.
 */
using MelviZa.API.Database.Security;
using MelviZa.API.Services;
using MelviZa.API.Settings;
using MelviZa.Notifications;
using MelviZa.Policy;
using MelviZa.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using static System.Security.Claims.ClaimTypes;

namespace MelviZa.API.Controllers
{
    [ApiController]
    [Authorize]
    [Route("api/push")]
    public class WebPushController : ControllerBase
    {
        private readonly SecurityDb _db;
        private readonly IOptions<VapidSettings> _options;
        private readonly NotificationService _notificationService;

        public WebPushController(
            SecurityDb db,
            IOptions<VapidSettings> options,
            NotificationService service)
        {
            _db                   = db;
            _options              = options;
            _notificationService  = service;
        }
        [HttpGet("get-public-key")]
        public IActionResult GetPublicKey()
        {
            // Any authenticated user may read the key, since only the class-level [Authorize]
            // applies.
            return Ok(_options.Value.PublicKey);
        }

        [HttpPost("send")]
        [MelviZaAuthorize(Roles = "Users.CanManage")]
        public async Task<IActionResult> SendNotificationAsync([FromBody] NotificationVM notification)
        {
            // Wraps RecipientId in a one-element array, so each call targets exactly one
            // recipient.
            await _notificationService.NotifyAsync(notification.Topic, notification.Content, new[] { notification.RecipientId });
            return Ok();
        }

        [HttpPost("subscribe")]
        public async Task<IActionResult> SubscribeAsync([FromBody] WebPushSubscription subscription)
        {
            if(subscription.Endpoint == null || subscription.Keys == null)
            {
                // A missing Endpoint or Keys throws an exception instead of returning a 400
                // result.
                throw new Exception("Impossibile registrare la sottoscrizione");
            }

            var userId = User.FindFirst(NameIdentifier)?.Value;
            if (string.IsNullOrWhiteSpace(userId))
            {
                return Unauthorized();
            }

            // Removals are only tracked here and are saved together with the Add below.
            await foreach (var sub in _db.Set<WebPushSubscription>().Where(s => s.UserId == userId).AsAsyncEnumerable())
            {
                _db.Remove(sub);
            }

            // Overwrites any client-supplied UserId with the id from the caller's claim.
            subscription.UserId = userId;

            _db.Add(subscription);
            await _db.SaveChangesAsync();

            return Ok();
        }
        
    }
}
