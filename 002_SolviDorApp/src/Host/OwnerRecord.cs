using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolviDor.App.Host;

// Which account may run this computer's app. The first signed-in account is locked in beside the
// data folder, and signing in as someone else afterwards is reported as another owner.
internal enum OwnerVerdict
{
    Same,     // the connected account is the one locked to this computer
    Other,    // a different account - the app must not run
    Unknown,  // the record could not be read or written; the app must not run
}

internal static class OwnerRecord
{
    public static string PathOf(AppIdentity identity) => Path.Combine(identity.DataFolder, "owner.json");

    // SHA-256 of the trimmed, lowercased email, as lowercase hex.
    public static string DigestOf(string email) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()))).ToLowerInvariant();

    // Compares the connected account with the record, locking the first one in. A record that cannot
    // be read is "Unknown", never "Same".
    public static OwnerVerdict Check(AppIdentity identity, string email)
    {
        var digest = DigestOf(email);
        var path = PathOf(identity);
        try
        {
            // A record without a string owner field is overwritten with the current account rather
            // than treated as another owner.
            if (File.Exists(path))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                if (document.RootElement.TryGetProperty("owner", out var locked) &&
                    locked.ValueKind == JsonValueKind.String)
                    return string.Equals(locked.GetString(), digest, StringComparison.Ordinal)
                        ? OwnerVerdict.Same : OwnerVerdict.Other;
            }
            Directory.CreateDirectory(identity.DataFolder);
            // UTF-8 without a byte order mark; the digest is hex, so it needs no JSON escaping.
            File.WriteAllText(path, "{\"owner\":\"" + digest + "\"}", new UTF8Encoding(false));
            return OwnerVerdict.Same;
        }
        catch (Exception)
        {
            return OwnerVerdict.Unknown;
        }
    }
}
