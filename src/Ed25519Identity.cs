/*
 * The host's Ed25519 key pair: a 32-byte seed and the public key derived from it with Ed25519Math
 * (RFC 8032), exported as SubjectPublicKeyInfo DER and fingerprinted with SHA-256.
 */
using System.Security.Cryptography;

namespace CaltaTia.Host;

internal sealed class Ed25519Identity
{
    private static readonly byte[] SpkiPrefix = { 0x30, 0x2a, 0x30, 0x05, 0x06, 0x03, 0x2b, 0x65, 0x70, 0x03, 0x21, 0x00 };

    private Ed25519Identity(byte[] seed, byte[] publicKey)
    {
        Seed = seed;
        PublicKeySpki = SpkiPrefix.Concat(publicKey).ToArray();
    }

    public byte[] Seed { get; }

    public byte[] PublicKeySpki { get; }

    public string PublicKeySpkiBase64 => Convert.ToBase64String(PublicKeySpki);

    public string FingerprintHex => Convert.ToHexString(SHA256.HashData(PublicKeySpki)).ToLowerInvariant();

    public static Ed25519Identity Generate() => FromSeed(RandomNumberGenerator.GetBytes(32));

    public static Ed25519Identity FromSeed(byte[] seed)
    {
        if (seed.Length != 32)
        {
            throw new InvalidDataException("Seed Ed25519 di lunghezza non valida.");
        }
        byte[] hash;
        using (var sha = SHA512.Create())
        {
            hash = sha.ComputeHash(seed);
        }
        hash[0] &= 248;
        hash[31] &= 127;
        hash[31] |= 64;
        var scalar = Ed25519Math.FromLittleEndian(hash.AsSpan(0, 32));
        CryptographicOperations.ZeroMemory(hash);
        return new Ed25519Identity((byte[])seed.Clone(), Ed25519Math.Encode(Ed25519Math.ScalarMultiply(scalar, Ed25519Math.BasePoint)));
    }
}
