using System.Numerics;
using System.Security.Cryptography;

namespace Encore;

/// <summary>RFC 8032 Ed25519 verification in managed big-integer
/// arithmetic, used to check update signatures.
///
/// Points are kept in extended coordinates (X, Y, Z, T), so addition and
/// doubling need no modular inversion. Only verification is needed here:
/// the program never signs.
/// </summary>
public static class Ed25519
{
    // The field prime and the order of the base point.
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    private static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    /// <summary>
    /// D is the curve constant as a field element, computed once through the modular inverse of
    /// 121666.
    /// </summary>
    private static readonly BigInteger D = Mod(-121665 * Inverse(121666));            // -121665/121666
    /// <summary>
    /// Used by Decode when the first square-root candidate gives -u instead of u.
    /// </summary>
    private static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P); // 2^((p-1)/4), 2^((p-1)/4)^2 = -1

    private static BigInteger Mod(BigInteger v) { var m = v % P; return m.Sign < 0 ? m + P : m; }

    private static BigInteger Inverse(BigInteger v) => BigInteger.ModPow(Mod(v), P - 2, P);

    // Extended coordinates (X, Y, Z, T), x = X/Z, y = Y/Z, T = XY/Z.

    private static (BigInteger x, BigInteger y, BigInteger z, BigInteger t) Extended(BigInteger x, BigInteger y) => (x, y, BigInteger.One, Mod(x * y));

    // Unified addition for a = -1.
    private static (BigInteger x, BigInteger y, BigInteger z, BigInteger t) Add(
        (BigInteger x, BigInteger y, BigInteger z, BigInteger t) p,
        (BigInteger x, BigInteger y, BigInteger z, BigInteger t) q)
    {
        var a = Mod((p.y - p.x) * (q.y - q.x));
        var b = Mod((p.y + p.x) * (q.y + q.x));
        // The factor 2 with D matches the unified formula for a = -1, which also works for
        // doubling, as Multiply relies on.
        var c = Mod(2 * p.t * q.t * D);
        var e = Mod(2 * p.z * q.z);
        var f = e - c;
        var h = e + c;
        var g = b + a;
        return (Mod((b - a) * f), Mod(h * g), Mod(f * h), Mod((b - a) * g));
    }

    // Double-and-add over the bits of the scalar, least significant bit
    // first. Not constant-time: the inputs are public.

    private static (BigInteger x, BigInteger y, BigInteger z, BigInteger t) Multiply(BigInteger scalar, (BigInteger x, BigInteger y, BigInteger z, BigInteger t) point)
    {
        // Starting at the neutral point makes a zero scalar return the identity.
        var r = (BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero); // the neutral element (0, 1)
        for (; scalar.Sign > 0; scalar >>= 1)
        {
            if (!scalar.IsEven) r = Add(r, point);
            point = Add(point, point);
        }
        return r;
    }

    private static (BigInteger x, BigInteger y, BigInteger z, BigInteger t)? Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != 32) return null;
        var y = bytes.ToArray();                 // 32 bytes, little-endian
        var sign = (y[31] & 0x80) != 0;
        // The top bit is the sign of x, not part of y, so it is cleared before y is read.
        y[31] &= 0x7F;
        var v = new BigInteger(y, isUnsigned: true);
        if (v >= P) return null;                 // RFC 8032: a y that does not fit in the field

        // RFC 8032 decodepoint: u = y^2 - 1, w = d*y^2 + 1, x = (u/w)^((p+3)/8),
        // repaired by I once when x^2 is -u, rejected when neither is u/w.
        var y2 = Mod(v * v);
        var u = Mod(y2 - 1);
        var w = Mod(D * y2 + 1);
        var x = BigInteger.ModPow(Mod(u * Inverse(w)), (P + 3) / 8, P);
        if (Mod(w * x * x) != u)
        {
            x = Mod(x * SqrtM1);
            if (Mod(w * x * x) != u) return null;
        }
        if (x.IsZero && sign) return null;       // x = 0 with the sign bit set is not a point (RFC 8032)
        // Picks the root whose low bit matches the sign bit; after the zero check above, P - x
        // flips that parity.
        if (!x.IsEven != sign) x = P - x;        // the low bit is the sign of x
        return Extended(x, v);
    }

    // Equal projective points: X1*Z2 = X2*Z1 and Y1*Z2 = Y2*Z1, which
    // avoids the inversions a normalized compare would spend.

    private static bool Same((BigInteger x, BigInteger y, BigInteger z, BigInteger t) p, (BigInteger x, BigInteger y, BigInteger z, BigInteger t) q)
    {
        // Both checks cross-multiply by Z, so points with different Z but the same affine value
        // compare equal.
        return Mod(p.x * q.z - q.x * p.z).IsZero && Mod(p.y * q.z - q.y * p.z).IsZero;
    }

    // RFC 8032 verify: [S]B = R + [k]A with k = SHA-512(R ++ A ++ M) mod L.
    // Any failure (bad length, non-canonical key, s >= L, undecodable R or
    // A) is false.
    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        try
        {
            // Length is checked first, so the slices below cannot go out of range.
            if (publicKey.Length != 32 || signature.Length != 64) return false;
            var a = Decode(publicKey);
            var r = Decode(signature[..32]);
            if (a == null || r == null) return false;
            var scalar = new BigInteger(signature[32..], isUnsigned: true);
            if (scalar >= L) return false;       // S in [0, L), else attacker-controlled malleability
            // The hash input is R, then the key, then the message, in that order; changing the
            // order breaks every valid signature.
            var challenge = new byte[64 + message.Length];
            signature[..32].CopyTo(challenge);
            publicKey.CopyTo(challenge.AsSpan(32));
            message.CopyTo(challenge.AsSpan(64));
            // The 64-byte hash is read as little-endian unsigned before reduction modulo L.
            var k = new BigInteger(SHA512.HashData(challenge), isUnsigned: true) % L;
            return Same(Multiply(scalar, Base), Add(r.Value, Multiply(k, a.Value)));
        }
        catch
        {
            return false;
        }
    }

    // The base point, RFC 8032 section 5.1.
    private static readonly (BigInteger x, BigInteger y, BigInteger z, BigInteger t) Base = Extended(
        BigInteger.Parse("15112221349535400772501151409588531511454012693041857206046113283949847762202"),
        BigInteger.Parse("46316835694926478169428394003475163141307993866256225615783033603165251855960"));
}
