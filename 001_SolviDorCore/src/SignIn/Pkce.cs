/*
 * Makes a random PKCE verifier and its S256 challenge, both as unpadded base64url text.
 */
using System.Security.Cryptography;
using System.Text;

namespace SolviDor.Core.SignIn;

/// <summary>S256 PKCE per RFC 7636: challenge = BASE64URL(SHA256(verifier)).</summary>
public static class Pkce
{
    public static string NewVerifier() =>
        Base64Url(RandomNumberGenerator.GetBytes(32));

    public static string Challenge(string verifier) =>
        Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Maps '+' and '/' to '-' and '_' and drops '=' padding, so 32 random bytes become 43
    /// characters.
    /// </summary>
    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
