/*
 * Checks a downloaded installer against an ExpectedArtifact in three steps and stops at the first
 * mismatch: the file length must equal a positive expected size, its SHA-256 must match the
 * expected hex, and an ECDSA signature must verify over a payload built from version, hash and
 * length. Every failure, including missing input, bad Base64 or an unusable key, comes back as a
 * VerifyOutcome rather than an exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SolviDor.Core.Update;

/// Checks size, SHA-256 and the ECDSA signature over the release payload.
public sealed class UpdateVerifier
{
    private readonly string _publicKeyPem;

    /// <summary>
    /// The public constructor uses the built-in public key; the internal one takes a key in PEM
    /// form.
    /// </summary>
    public UpdateVerifier()
        : this("-----BEGIN PUBLIC KEY-----\n" +
               "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/JM4b2aY9Rt903bl8CDZt3kbcV5c\n" +
               "I75mfIZAxtzNsSuNxNVLGvRoZ3kwUZ5UtigFOmBfoFkAtA4CgBRi+q9OMQ==\n" +
               "-----END PUBLIC KEY-----", 0)
    {
    }

    internal UpdateVerifier(string testPublicKeyPem)
        : this(testPublicKeyPem, 0)
    {
    }

    private UpdateVerifier(string pem, int unused)
    {
        _publicKeyPem = pem;
    }

    public VerifyOutcome Verify(string filePath, ExpectedArtifact expected, IUpdateFiles files)
    {
        if (expected == null || files == null || string.IsNullOrEmpty(filePath) || !files.Exists(filePath))
        {
            return VerifyOutcome.BadSize;
        }

        var length = files.Length(filePath);
        // An expected size of 0 or less always fails, even for an empty file.
        if (expected.Size <= 0 || length != expected.Size)
        {
            return VerifyOutcome.BadSize;
        }

        string actual;
        using (var sha = SHA256.Create())
        using (Stream stream = files.OpenRead(filePath))
        {
            actual = Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
        }

        // The expected hash is trimmed and lower-cased, so case and surrounding spaces do not
        // matter; an empty value fails.
        var wanted = (expected.Sha256 ?? "").Trim().ToLowerInvariant();
        if (wanted.Length == 0 || !string.Equals(actual, wanted, StringComparison.Ordinal))
        {
            return VerifyOutcome.BadHash;
        }

        byte[] signature;
        try
        {
            var text = (expected.Signature ?? "").Trim();
            if (text.Length == 0)
            {
                return VerifyOutcome.BadSignature;
            }
            signature = Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            return VerifyOutcome.BadSignature;
        }

        // The signature covers version, hash and length together, so none of them can be changed
        // alone. Example shape: "solvidor-release-v1:windows:2.1.0:<hex>:1048576".
        var payload = Encoding.UTF8.GetBytes(
            "solvidor-release-v1:windows:" + expected.Version + ":" + actual + ":" + length.ToString());
        // The signature must be a DER sequence over a SHA-256 digest of the payload; a key that
        // cannot be imported or a malformed signature ends as BadSignature.
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(_publicKeyPem.Trim());
            return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)
                ? VerifyOutcome.Ok
                : VerifyOutcome.BadSignature;
        }
        catch (CryptographicException)
        {
            return VerifyOutcome.BadSignature;
        }
        catch (ArgumentException)
        {
            return VerifyOutcome.BadSignature;
        }
    }
}
