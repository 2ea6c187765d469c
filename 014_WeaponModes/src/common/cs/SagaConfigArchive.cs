/*
 * Converts a set of saved mod settings to a checksummed text archive and back. Serialize drops
 * private keys and Base64-encodes the five fields of each setting into a tab-separated row. It
 * then sorts the rows ordinally and appends the SHA-256 of everything above them. Parse checks the
 * header and hash before it decodes any row into a dictionary keyed by Id. Write serializes, reads
 * the result back through Parse as a self-check, skips identical content, and swaps the file in
 * through a staging copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>Persisted representation of one client-local mod setting.</summary>
public sealed class SagaSavedSetting
{
    public string Guid;
    public string Version;
    public string Section;
    public string Key;
    public string Value;

    /// <summary>
    /// Used as the dictionary key by Parse and by restore lookups; newlines separate the parts, so
    /// GUID A, section B and key C give "A\nB\nC".
    /// </summary>
    public string Id { get { return Guid + "\n" + Section + "\n" + Key; } }
}

/// <summary>
/// Serializes recognized BepInEx settings outside BepInEx/config.
/// Passwords and equivalent secret fields are excluded deliberately.
/// </summary>
public static class SagaConfigArchive
{
    /// <summary>
    /// Restores when forced, when the saved plugin version differs from the current one, or when
    /// the live value equals its default; same version with a non-default value returns false, so
    /// that edit is kept.
    /// </summary>
    public static bool ShouldRestore(bool force, string savedVersion, string currentVersion, bool isDefault)
    {
        return force || savedVersion != currentVersion || isDefault;
    }

    /// <summary>
    /// Case-insensitive substring test on section and key joined by a space, so section "Api" with
    /// key "Key" becomes "api key" and matches even though neither part matches alone.
    /// </summary>
    public static bool IsPrivate(string section, string key)
    {
        string text = (section + " " + key).ToLowerInvariant();
        string[] markers = new[] { "password", "passwd", "secret", "token", "credential", "api key", "apikey", "private key", "authkey" };
        foreach (string marker in markers) if (text.Contains(marker)) return true;
        return false;
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, 64 characters once the dashes BitConverter inserts
    /// are removed.
    /// </summary>
    public static string Hash(string value)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Base64 keeps tabs and newlines inside values from breaking the field and row separators;
    /// null is stored as an empty field.
    /// </summary>
    private static string Encode(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? "")); }
    private static string Decode(string value) { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }

    public static string Serialize(IEnumerable<SagaSavedSetting> values)
    {
        List<string> rows = new List<string>();
        foreach (SagaSavedSetting value in values)
        {
            if (IsPrivate(value.Section, value.Key)) continue;
            rows.Add(string.Join("\t", new[] { Encode(value.Guid), Encode(value.Version), Encode(value.Section), Encode(value.Key), Encode(value.Value) }));
        }
        // The ordinal sort makes the text depend only on the set of settings, not on enumeration
        // order, so Write can detect unchanged content by plain string comparison.
        rows.Sort(StringComparer.Ordinal);
        // The trailing newline is part of the hashed body; Parse hashes exactly the text before
        // the last "SHA256\t".
        string body = "SagaConfigBackup1\n" + string.Join("\n", rows.ToArray()) + "\n";
        return body + "SHA256\t" + Hash(body) + "\n";
    }

    public static Dictionary<string, SagaSavedSetting> Parse(string text)
    {
        // Any header or checksum mismatch throws before a single row is decoded, so a damaged
        // archive yields no partial result.
        int marker = text.LastIndexOf("SHA256\t", StringComparison.Ordinal);
        if (marker < 0 || !text.StartsWith("SagaConfigBackup1\n", StringComparison.Ordinal)
            || Hash(text.Substring(0, marker)) != text.Substring(marker + 7).Trim())
            throw new InvalidDataException("Config backup checksum mismatch.");
        Dictionary<string, SagaSavedSetting> result = new Dictionary<string, SagaSavedSetting>();
        // 18 is the length of "SagaConfigBackup1\n" and 7 the length of "SHA256\t", so the payload
        // runs from just after the header to just before the checksum line.
        string payload = text.Substring(18, marker - 18);
        foreach (string row in payload.Split(new[] { '\n' }))
        {
            // The newline after the last row, or an archive with no rows, produces empty pieces.
            if (row.Length == 0) continue;
            string[] fields = row.Split(new[] { '\t' });
            if (fields.Length != 5) throw new InvalidDataException("Malformed setting record.");
            SagaSavedSetting value = new SagaSavedSetting { Guid = Decode(fields[0]), Version = Decode(fields[1]), Section = Decode(fields[2]), Key = Decode(fields[3]), Value = Decode(fields[4]) };
            // Private entries are filtered again on read; a later row with the same Id overwrites
            // an earlier one.
            if (!IsPrivate(value.Section, value.Key)) result[value.Id] = value;
        }
        return result;
    }

    public static void Write(string path, IEnumerable<SagaSavedSetting> values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string text = Serialize(values);
        // Reading the new text back before touching disk means unreadable output throws here and
        // the existing file stays as it was.
        Parse(text);
        if (File.Exists(path) && File.ReadAllText(path) == text) return;
        string staging = path + ".tmp";
        File.WriteAllText(staging, text, new UTF8Encoding(false));
        // File.Replace puts the staged file in place and keeps the old archive as path.previous;
        // on the first write there is nothing to replace, so the staging file is moved instead.
        if (File.Exists(path)) File.Replace(staging, path, path + ".previous");
        else File.Move(staging, path);
    }
}
