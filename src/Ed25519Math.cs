/*
 * Performs Edwards-curve point arithmetic modulo the prime 2^255 − 19 on points kept in extended
 * coordinates (X, Y, Z, T). ScalarMultiply builds on Add by double-and-add, and Encode turns a
 * point back into 32 compressed bytes. FromLittleEndian reads bytes as the unsigned scalar to feed
 * in. Every product passes through Mod, so coordinates stay in [0, P).
 */
using System.Globalization;
using System.Numerics;

namespace CaltaTia.Host;

/// <summary>
/// Primitive Ed25519 minime per derivare la chiave pubblica SPKI dalla sola seed.
/// </summary>
internal static class Ed25519Math
{
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    private static readonly BigInteger D = BigInteger.Parse(
        "37095705934669439343138083508754565189542113879843219016388785533085940283555",
        CultureInfo.InvariantCulture);
    /// <summary>
    /// Precomputed once because Add multiplies by 2·D on every call.
    /// </summary>
    private static readonly BigInteger TwoD = Mod(2 * D);
    private static readonly BigInteger BaseX = BigInteger.Parse(
        "15112221349535400772501151409588531511454012693041857206046113283949847762202",
        CultureInfo.InvariantCulture);
    private static readonly BigInteger BaseY = BigInteger.Parse(
        "46316835694926478169428394003475163141307993866256225615783033603165251855960",
        CultureInfo.InvariantCulture);
    /// <summary>
    /// With Z = 1, T is simply X·Y, matching the relation T·Z = X·Y that Add keeps for its results.
    /// </summary>
    public static readonly Point BasePoint = new(BaseX, BaseY, BigInteger.One, Mod(BaseX * BaseY));
    public static readonly Point Identity = new(BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero);

    public static BigInteger FromLittleEndian(ReadOnlySpan<byte> value)
    {
        return new BigInteger(value.ToArray().Concat(new byte[] { 0 }).ToArray());
    }

    public static byte[] Encode(Point point)
    {
        // Fermat inversion: Z^(P−2) is the inverse of Z mod P, which turns projective X and Y back
        // into affine values.
        BigInteger zInverse = BigInteger.ModPow(point.Z, P - 2, P);
        BigInteger x = Mod(point.X * zInverse);
        BigInteger y = Mod(point.Y * zInverse);
        var encoded = ToLittleEndian32(y);
        // Only y is stored in full; the parity of x goes into the top bit of the last byte, which
        // is free because y < P < 2^255.
        if (!x.IsEven)
        {
            encoded[^1] |= 0x80;
        }

        return encoded;
    }

    public static Point ScalarMultiply(BigInteger scalar, Point point)
    {
        Point result = Identity;
        Point addend = point;
        BigInteger remaining = scalar;
        // Walks the low 256 bits of the scalar, least significant first: addend doubles each round
        // and is added where the bit is 1, so scalar 5 (binary 101) yields point + 4·point; higher
        // bits are ignored.
        for (int bit = 0; bit < 256; bit++)
        {
            if (!remaining.IsEven)
            {
                result = Add(result, addend);
            }

            addend = Add(addend, addend);
            remaining >>= 1;
        }

        return result;
    }

    public static Point Add(Point left, Point right)
    {
        BigInteger a = Mod((left.Y - left.X) * (right.Y - right.X));
        BigInteger b = Mod((left.Y + left.X) * (right.Y + right.X));
        BigInteger c = Mod(left.T * TwoD * right.T);
        BigInteger dd = Mod(left.Z * 2 * right.Z);
        BigInteger e = Mod(b - a);
        BigInteger f = Mod(dd - c);
        BigInteger g = Mod(dd + c);
        BigInteger h = Mod(b + a);
        return new Point(
            Mod(e * f),
            Mod(g * h),
            Mod(f * g),
            Mod(e * h));
    }

    private static BigInteger Mod(BigInteger value)
    {
        // C# % keeps the sign of the dividend, so −3 % P is −3 and is shifted up to P − 3.
        BigInteger result = value % P;
        return result.Sign < 0 ? result + P : result;
    }

    private static byte[] ToLittleEndian32(BigInteger value)
    {
        byte[] raw = value.ToByteArray().Reverse().SkipWhile(b => b == 0).Reverse().ToArray();
        // Reduced values are below 2^255 and fit; shorter arrays are zero-padded at the high end.
        if (raw.Length > 32)
        {
            throw new InvalidOperationException("Valore Ed25519 fuori intervallo.");
        }

        byte[] fixedWidth = new byte[32];
        raw.CopyTo(fixedWidth, 0);
        return fixedWidth;
    }

    public readonly record struct Point(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);
}
