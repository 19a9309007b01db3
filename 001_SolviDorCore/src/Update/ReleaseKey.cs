/*
 * Holds the release public key as PEM text, compiled in as a const.
 */
namespace SolviDor.Core.Update;

public static class ReleaseKey
{
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/JM4b2aY9Rt903bl8CDZt3kbcV5c\nI75mfIZAxtzNsSuNxNVLGvRoZ3kwUZ5UtigFOmBfoFkAtA4CgBRi+q9OMQ==\n-----END PUBLIC KEY-----";
}
