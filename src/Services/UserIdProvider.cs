/*
 * Gives SignalR the connection user's NameIdentifier claim as its user id. The result is null when
 * there is no user or no such claim.
 */
using Microsoft.AspNetCore.SignalR;
using System.Security.Claims;

namespace MelviZa.API.Services;

public class UserIdProvider : IUserIdProvider
{
    public virtual string? GetUserId(HubConnectionContext connection)
    {
        return connection.User?.FindFirstValue(ClaimTypes.NameIdentifier);
    }
}
