/*
 * Issues and checks numeric e-mail confirmation codes without storing them. Each code is
 * recomputed from the purpose, the user id, the security stamp and a time counter. A token is
 * valid if it matches the code for the current counter or for any counter within the lifespan
 * window before it.
 */
using MelviZa.API.Database.Security.Models;
using Microsoft.AspNetCore.Identity;
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelviZa.API.Services;

/// <summary>
/// Token TOTP-like (6 cifre) per la conferma email.
/// Ruota ogni <see cref="ConfirmationEmailTokenProviderOptions.TokenStep"/>
/// e scade dopo <see cref="ConfirmationEmailTokenProviderOptions.TokenLifespan"/>.
/// </summary>
public sealed class ConfirmationEmailTokenProvider : IUserTwoFactorTokenProvider<User>
{
    /// <summary>
    /// This is the name the provider is registered under. It is also mixed into every key, so codes
    /// from other providers never match.
    /// </summary>
    public const string ProviderKey = "ConfirmationEmail";

    private readonly ConfirmationEmailTokenProviderOptions options;

    public ConfirmationEmailTokenProvider(IOptions<ConfirmationEmailTokenProviderOptions> options)
    {
        this.options = options.Value;
    }

    // Questo provider non deve comparire fra i “2FA methods” → restituiamo false
    public Task<bool> CanGenerateTwoFactorTokenAsync(UserManager<User> manager, User user)
        => Task.FromResult(false);

    /// <summary>
    /// Null ids or stamps count as empty strings. The counter comes from the current UTC time, so
    /// the same user and purpose get the same code for the whole step.
    /// </summary>
    public async Task<string> GenerateAsync(string purpose, UserManager<User> manager, User user)
    {
        var userIdString = await manager.GetUserIdAsync(user) ?? string.Empty;
        var securityStamp = await manager.GetSecurityStampAsync(user) ?? string.Empty;
        long counter = GetCounter(DateTimeOffset.UtcNow, options.TokenStep);
        return GenerateToken(purpose, userIdString, securityStamp, counter, options.CodeLength);
    }

    public async Task<bool> ValidateAsync(string purpose, string token, UserManager<User> manager, User user)
    {
        // The format is checked before anything else, so wrong lengths or non-digit input are
        // rejected without any user lookup or hashing.
        if (!IsTokenFormatValid(token, options.CodeLength))
            return false;

        var userIdString = await manager.GetUserIdAsync(user) ?? string.Empty;
        var securityStamp = await manager.GetSecurityStampAsync(user) ?? string.Empty;

        long counter = GetCounter(DateTimeOffset.UtcNow, options.TokenStep);
        // With the defaults of 8 hours and 5 minutes, this is 28800 / 300 = 96. The loop then
        // tries 97 counters, from the current one back to 96 steps earlier. Math.Max keeps at
        // least one earlier step even when the lifespan is shorter than a step.
        long window = Math.Max(1, (long)Math.Ceiling(options.TokenLifespan.TotalSeconds / options.TokenStep.TotalSeconds));

        for (long i = counter; i >= counter - window; i--)
        {
            if (token == GenerateToken(purpose, userIdString, securityStamp, i, options.CodeLength))
                return true;
        }

        return false;
    }

    // ------- helpers -------

    private static bool IsTokenFormatValid(string token, int length)
    {
        if (token.Length != length) return false;
        // char.IsDigit also accepts non-ASCII digits. Such a token passes this check but can never
        // equal a generated code.
        foreach (var c in token) if (!char.IsDigit(c)) return false;
        return true;
    }

    private static long GetCounter(DateTimeOffset now, TimeSpan step)
    {
        // Fractions of a second in the step are dropped, so the step must be at least one whole
        // second to give a non-zero divisor.
        long stepSeconds = (long)step.TotalSeconds;
        return now.ToUnixTimeSeconds() / stepSeconds;
    }

    private static string GenerateToken(string purpose, string userId, string securityStamp, long counter, int digits)
    {
        // The HMAC key is derived from the security stamp. Any change to the stamp therefore makes
        // all codes already sent stop matching.
        var ikm = SHA256.HashData(Encoding.UTF8.GetBytes($"{ProviderKey}|{purpose}|{userId}|{securityStamp}"));

        Span<byte> counterBytes = stackalloc byte[8];
        // The counter is written as 8 big-endian bytes, as HOTP does.
        BinaryPrimitives.WriteInt64BigEndian(counterBytes, counter);

        byte[] hash;
        using (var hmac = new HMACSHA1(ikm))
            hash = hmac.ComputeHash(counterBytes.ToArray());

        // The low 4 bits of the last byte give an offset from 0 to 15. With a 20-byte SHA-1 hash,
        // offset + 3 is always a valid index.
        int offset = hash[^1] & 0x0f;
        // Clearing the top bit keeps the 31-bit value non-negative, so the modulo below never
        // gives a negative number.
        int binary = ((hash[offset] & 0x7f) << 24) |
                     ((hash[offset + 1] & 0xff) << 16) |
                     ((hash[offset + 2] & 0xff) << 8) |
                      (hash[offset + 3] & 0xff);

        // For 6 digits, mod is 1,000,000. For example, 123456789 gives 456789, and 42 is padded to
        // "000042".
        int mod = (int)Math.Pow(10, digits);
        int codeNum = binary % mod;

        return codeNum.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
    }
}

/// <summary>
/// Holds the code settings. These defaults match the values set when Identity is configured.
/// </summary>
public sealed class ConfirmationEmailTokenProviderOptions
{
    public TimeSpan TokenLifespan { get; set; } = TimeSpan.FromHours(8);
    public TimeSpan TokenStep { get; set; } = TimeSpan.FromMinutes(5);
    public int CodeLength { get; set; } = 6;
}
