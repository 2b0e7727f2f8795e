/*
 * Builds the ClaimsPrincipal for a signed-in User by passing the user, role and Identity options
 * services to the base Identity factory. It adds no behaviour of its own, so the principal holds
 * only what the base class puts in it.
 */
using MelviZa.API.Database.Security.Models;
using MelviZa.API.Security;
using Microsoft.AspNetCore.Identity;
using System.Runtime.CompilerServices;
using System.Security.Claims;

namespace MelviZa.API.Services;

public class AppClaimsPrincipalFactory : UserClaimsPrincipalFactory<User, Role>
{
    public AppClaimsPrincipalFactory(UserManager<User> userManager,
                                   RoleManager<Role> roleManager,
                                   IOptions<IdentityOptions> optionsAccessor)
        : base(userManager, roleManager, optionsAccessor)
    {
    }
}
