using System.Text;

namespace MelviZa.IO;

/// <summary>
/// Reversible, folder-name-safe encoding of one or more strings: the parts are joined with '@'
/// and their UTF-8 bytes written in lowercase base32 (RFC 4648 alphabet) without padding.
/// </summary>
public static class PublicBase32
{
    private const string Alphabet = "abcdefghijklmnopqrstuvwxyz234567";

    public static string Encode(params string[] parts)
    {
        var bytes = Encoding.UTF8.GetBytes(string.Join('@', parts));
        var text = new StringBuilder((bytes.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in bytes)
        {
            buffer = ((buffer << 8) | b) & 0xffff;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                text.Append(Alphabet[(buffer >> bits) & 31]);
            }
        }
        if (bits > 0)
            text.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return text.ToString();
    }

    /// <summary>
    /// The joined text Encode was given ("a@b" for Encode("a", "b")).
    /// </summary>
    public static string Decode(string text)
    {
        var bytes = new List<byte>(text.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (var c in text)
        {
            int value = Alphabet.IndexOf(char.ToLowerInvariant(c));
            if (value < 0)
                throw new FormatException($"Carattere `{c}` non valido in base32.");
            buffer = ((buffer << 5) | value) & 0xffff;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
            }
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
}
