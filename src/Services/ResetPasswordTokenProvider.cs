using MelviZa.API.Database.Security.Models;
using Microsoft.AspNetCore.Identity;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace MelviZa.API.Services;

/// <summary>
/// Uses the base class's time-based numeric codes. It only hides itself from the two-factor
/// methods.
/// </summary>
public sealed class ResetPasswordTokenProvider : PhoneNumberTokenProvider<User>
{
    public const string ProviderKey = "ResetPassword";

    // Questo provider non deve comparire fra i “2FA methods” → restituiamo false
    public override Task<bool> CanGenerateTwoFactorTokenAsync(UserManager<User> manager, User user)
        => Task.FromResult(false);
}
