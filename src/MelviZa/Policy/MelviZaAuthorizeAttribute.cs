using MelviZa.API.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace MelviZa.Policy;

/// <summary>
/// Lets a signed-in user through (401 otherwise). With Roles, a comma-separated list of
/// permissions such as "Users.CanManage", the user also needs one "Permission" claim equal to
/// the permission prefixed by the session's tenant, "A000.Users.CanManage" (403 otherwise).
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class MelviZaAuthorizeAttribute : Attribute, IAuthorizationFilter
{
    public string? Roles { get; set; }

    public void OnAuthorization(AuthorizationFilterContext context)
    {
        var user = context.HttpContext.User;
        if (user.Identity?.IsAuthenticated != true)
        {
            context.Result = new UnauthorizedResult();
            return;
        }

        if (string.IsNullOrWhiteSpace(Roles))
            return;

        var session = context.HttpContext.RequestServices.GetRequiredService<Session>();
        var permissions = Roles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(role => TenantClaimHelper.Compose(session.TenantId ?? "", role));
        if (!permissions.Any(p => user.HasClaim("Permission", p)))
            context.Result = new StatusCodeResult(403);
    }
}

public enum RoleEnum
{
    Groups,
}

public enum RoleAttributeEnum
{
    CanManage,
}
