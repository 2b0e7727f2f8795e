/*
 * Sets up cookie-based ASP.NET Core Identity with Entity Framework stores, roles and the app's
 * claims factory. It also registers two custom token providers: one for e-mail confirmation and
 * one for password reset. Option groups come from the "Identity" section when present. The app
 * cookie is made the default scheme for authentication and challenges.
 */
using MelviZa.API.Database.Security.Models;
using MelviZa.API.Email;
using MelviZa.API.Security;
using MelviZa.API.Services;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;

namespace MelviZa.API.Settings;

static class IdentitySettingsEx
{
    public static void ConfigureIdentity(this WebApplicationBuilder builder)
    {
        builder.Services
            .AddIdentityApiEndpoints<User>(opt =>
            {
                // Limits to 32 characters the key properties in the Identity store model.
                opt.Stores.MaxLengthForKeys = 32;

                // A group found in the section replaces the whole default object. Fields left out
                // keep that option type's initial values, and a missing group keeps Identity's
                // defaults.
                var identitySettings = builder.Configuration.GetSection("Identity")
                    .Get<IdentitySettings>();

                opt.Lockout = identitySettings?.Lockout ?? opt.Lockout;
                opt.Password = identitySettings?.Password ?? opt.Password;
                opt.SignIn = identitySettings?.SignIn ?? opt.SignIn;
                opt.User = identitySettings?.User ?? opt.User;

                // These keys must match the names used in the AddTokenProvider calls below.
                // Otherwise Identity cannot find the providers when it generates or checks tokens.
                opt.Tokens.EmailConfirmationTokenProvider = ConfirmationEmailTokenProvider.ProviderKey;
                opt.Tokens.PasswordResetTokenProvider = ResetPasswordTokenProvider.ProviderKey;
            })
            .AddRoles<Role>()
            .AddEntityFrameworkStores<Database.Security.SecurityDb>()
            .AddClaimsPrincipalFactory<AppClaimsPrincipalFactory>()
            .AddDefaultTokenProviders()
            .AddTokenProvider<ConfirmationEmailTokenProvider>(ConfirmationEmailTokenProvider.ProviderKey)
            .AddTokenProvider<ResetPasswordTokenProvider>(ResetPasswordTokenProvider.ProviderKey);

        // Identity endpoints resolve this sender to send confirmation links and reset codes.
        builder.Services.AddTransient<IEmailSender<User>, IdentityEmailSender>();


        builder.Services.Configure<ConfirmationEmailTokenProviderOptions>(options =>
        {
            // Stile “OTP”: 6 cifre, rotazione ogni 5 minuti
            options.TokenLifespan = TimeSpan.FromHours(8);
            options.TokenStep = TimeSpan.FromMinutes(5);
            options.CodeLength = 6;
        });
        // The provider is also registered as its own type, so it can be injected directly.
        builder.Services.AddTransient<ConfirmationEmailTokenProvider>();

        // Setting all three defaults to the application cookie scheme lets plain [Authorize]
        // checks and challenges work without naming a scheme.
        builder.Services.Configure<Microsoft.AspNetCore.Authentication.AuthenticationOptions>(options =>
        {
            options.DefaultScheme = IdentityConstants.ApplicationScheme;
            options.DefaultAuthenticateScheme = IdentityConstants.ApplicationScheme;
            options.DefaultChallengeScheme = IdentityConstants.ApplicationScheme;
        });

        // The Identity cookie reads the options named after its scheme.
        builder.Services.ConfigureApplicationCookie(options =>
        {
            // Durata/rinnovo
            options.ExpireTimeSpan = TimeSpan.FromHours(12);
            // A cookie used past half of its 12 hours is reissued with a fresh lifetime.
            options.SlidingExpiration = true;

            // Hardening
            options.Cookie.HttpOnly = true;  // niente JS lato client
            options.Cookie.SecurePolicy = CookieSecurePolicy.Always; // solo HTTPS (dev ok con https)
            // Strict means the browser does not send the cookie on requests started from other
            // sites.
            options.Cookie.SameSite = SameSiteMode.Strict;
        });
    }

}

/// <summary>
/// Each null group leaves the matching Identity options unchanged.
/// </summary>
class IdentitySettings
{
    public LockoutOptions? Lockout { get; set; }
    public PasswordOptions? Password { get; set; }
    public SignInOptions? SignIn { get; set; }
    public UserOptions? User { get; set; }
}
