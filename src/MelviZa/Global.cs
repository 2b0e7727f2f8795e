using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace MelviZa;

/// <summary>
/// Application-wide values and id helpers.
/// </summary>
public static class Global
{
    /// <summary>
    /// Prefix of every database name: "&lt;AppName&gt;_SICUREZZE" and "&lt;AppName&gt;_&lt;TenantId&gt;".
    /// </summary>
    public static string AppName { get; set; } = "MelviZa";

    /// <summary>
    /// When false, SetupWorker neither migrates nor seeds.
    /// </summary>
    public static bool HandleMigration { get; set; } = true;

    /// <summary>
    /// Tenants whose database SetupWorker still has to migrate.
    /// </summary>
    public static ConcurrentQueue<string> TenantsQueue { get; } = new();

    /// <summary>
    /// Latest date the databases store, used for locks without an end.
    /// </summary>
    public static readonly DateTime MAXDATE = new(9999, 12, 31);

    /// <summary>
    /// Folder for temporary files, created when read.
    /// </summary>
    public static string TempFolder
    {
        get
        {
            var folder = Path.Combine(Path.GetTempPath(), AppName);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// A new 32-character id (ids are capped at 32).
    /// </summary>
    public static string NewId() => Sys2015();

    /// <summary>
    /// A new lowercase GUID without dashes.
    /// </summary>
    public static string Sys2015() => Guid.NewGuid().ToString().ToLower().Replace("-", "");

    /// <summary>
    /// A random password of the given length with at least one character of each requested kind.
    /// </summary>
    public static string NewPassword(int length, bool lower, bool upper, bool digits, bool symbols)
    {
        string[] sets = new[]
        {
            lower ? "abcdefghijkmnopqrstuvwxyz" : "",
            upper ? "ABCDEFGHJKLMNPQRSTUVWXYZ" : "",
            digits ? "23456789" : "",
            symbols ? "!@#$%&*?-_+=" : "",
        }.Where(s => s.Length > 0).ToArray();
        if (sets.Length == 0)
            throw new ArgumentException("Nessun insieme di caratteri richiesto per la password.");

        var all = string.Concat(sets);
        var chars = sets.Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToList();
        while (chars.Count < length)
            chars.Add(all[RandomNumberGenerator.GetInt32(all.Length)]);

        return new string(chars.OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).ToArray());
    }
}
