/*
 * Verifies Ed25519 signatures using BigInteger arithmetic modulo 2^255 − 19, with points held in
 * extended twisted Edwards coordinates. VerifySignature decodes R and the public key with
 * TryDecodePoint, which in turn relies on RecoverX. It hashes R, the key and the message with
 * SHA-512, then checks whether S·B equals R + k·A using ScalarMultiply, AddPoints and PointsEqual.
 * It does no signing and keeps no state beyond the curve constants.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;
using Resources;

namespace Calculator;

internal static class CurveMath
{
    /// <summary>
    /// Static initializers run in declaration order, so FieldPrime must come before CurveD, and
    /// CurveD and SqrtMinusOne must come before BaseX, because BaseX calls RecoverX.
    /// </summary>
    private static readonly BigInteger FieldPrime = (BigInteger.One << 255) - 19;

    /// <summary>
    /// The subgroup order L is parsed from a resource string. It bounds S in VerifySignature and
    /// reduces the hash to k.
    /// </summary>
    private static readonly BigInteger GroupOrder = BigInteger.Parse(Strings.afh());

    private static readonly BigInteger CurveD = Mod(new BigInteger(-121665) * Inverse(new BigInteger(121666)));

    /// <summary>
    /// 2^((p−1)/4) mod p is a square root of −1 in this field; RecoverX uses it when its first root
    /// candidate gives −u instead of u.
    /// </summary>
    private static readonly BigInteger SqrtMinusOne = BigInteger.ModPow(2, (FieldPrime - 1) / 4, FieldPrime);

    private static readonly BigInteger BaseY = Mod(4 * Inverse(new BigInteger(5)));

    private static readonly BigInteger BaseX = RecoverX(BaseY, 0);

    /// <summary>
    /// 2d is precomputed for the T term of the addition formula.
    /// </summary>
    private static readonly BigInteger CurveD2 = Mod(CurveD * 2);

    /// <summary>
    /// C# % keeps the sign of the dividend, so negative remainders are shifted up. For example, −3
    /// becomes p − 3, keeping every field element in [0, p).
    /// </summary>
    private static BigInteger Mod(BigInteger value)
    {
        BigInteger remainder = value % FieldPrime;
        if (remainder.Sign >= 0)
        {
            return remainder;
        }

        return remainder + FieldPrime;
    }

    /// <summary>
    /// Uses Fermat's little theorem, v^(p−2) ≡ v⁻¹ mod p. An input of zero returns zero rather than
    /// failing.
    /// </summary>
    private static BigInteger Inverse(BigInteger value)
    {
        return BigInteger.ModPow(Mod(value), FieldPrime - 2, FieldPrime);
    }

    private static ExtendedPoint BasePoint()
    {
        return FromAffine(BaseX, BaseY);
    }

    /// <summary>
    /// The neutral point (0, 1) in extended form, used as the starting value of ScalarMultiply.
    /// </summary>
    private static ExtendedPoint Identity()
    {
        return new ExtendedPoint
        {
            X = 0,
            Y = 1,
            Z = 1,
            T = 0
        };
    }

    private static ExtendedPoint FromAffine(BigInteger x, BigInteger y)
    {
        x = Mod(x);
        y = Mod(y);
        return new ExtendedPoint
        {
            X = x,
            Y = y,
            Z = 1,
            T = Mod(x * y)
        };
    }

    /// <summary>
    /// Unified extended-coordinate addition for a = −1. Because the same formula also handles equal
    /// inputs, ScalarMultiply calls it to double a point. The Z inputs need not be 1.
    /// </summary>
    private static ExtendedPoint AddPoints(ExtendedPoint first, ExtendedPoint second)
    {
        BigInteger differenceProduct = Mod((first.Y - first.X) * (second.Y - second.X));
        BigInteger sumProduct = Mod((first.Y + first.X) * (second.Y + second.X));
        BigInteger tTerm = Mod(first.T * CurveD2 * second.T);
        BigInteger zTerm = Mod(first.Z * 2 * second.Z);
        BigInteger eTerm = sumProduct - differenceProduct;
        BigInteger fTerm = zTerm - tTerm;
        BigInteger gTerm = zTerm + tTerm;
        BigInteger hTerm = sumProduct + differenceProduct;
        return new ExtendedPoint
        {
            X = Mod(eTerm * fTerm),
            Y = Mod(gTerm * hTerm),
            Z = Mod(fTerm * gTerm),
            T = Mod(eTerm * hTerm)
        };
    }

    /// <summary>
    /// Right-to-left double-and-add. For scalar 6 (binary 110), bit 0 leaves the result unchanged
    /// and doubles the point to 2P. Bit 1 adds 2P and doubles to 4P. Bit 2 adds 4P, giving 6P. A
    /// scalar of zero, after reduction, returns the identity.
    /// </summary>
    private static ExtendedPoint ScalarMultiply(BigInteger scalar, ExtendedPoint point)
    {
        ExtendedPoint result = Identity();
        scalar = ModPositive(scalar, GroupOrder * 8);
        while (scalar > 0L)
        {
            if (!(scalar & BigInteger.One).IsZero)
            {
                result = AddPoints(result, point);
            }

            point = AddPoints(point, point);
            scalar >>= 1;
        }

        return result;
    }

    private static BigInteger ModPositive(BigInteger value, BigInteger modulus)
    {
        BigInteger remainder = value % modulus;
        if (remainder.Sign >= 0)
        {
            return remainder;
        }

        return remainder + modulus;
    }

    /// <summary>
    /// Projective points are compared by cross-multiplying, X1·Z2 against X2·Z1 and the same for Y,
    /// which avoids field inversions. T is not compared.
    /// </summary>
    private static bool PointsEqual(ExtendedPoint first, ExtendedPoint second)
    {
        if (Mod(first.X * second.Z - second.X * first.Z) != 0)
        {
            return false;
        }

        if (Mod(first.Y * second.Z - second.Y * first.Z) != 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Solves x² = u/v with u = y² − 1 and v = d·y² + 1, using the candidate u·v³·(u·v⁷)^((p−5)/8).
    /// If v·x² equals −u, the candidate is multiplied by √−1. If it equals neither u nor −u, there
    /// is no root and −1 is returned. Finally x is negated when its parity differs from sign.
    /// </summary>
    private static BigInteger RecoverX(BigInteger y, int sign)
    {
        BigInteger ySquared = Mod(y * y);
        BigInteger numerator = Mod(ySquared - 1);
        BigInteger denominator = Mod(CurveD * ySquared + 1);
        BigInteger numeratorCubed = Mod(numerator * BigInteger.ModPow(denominator, 3, FieldPrime));
        BigInteger numeratorSeventh = Mod(numerator * BigInteger.ModPow(denominator, 7, FieldPrime));
        BigInteger x = Mod(numeratorCubed * BigInteger.ModPow(numeratorSeventh, (FieldPrime - 5) / 8, FieldPrime));
        BigInteger check = Mod(denominator * x * x);
        if (check == Mod(-numerator))
        {
            x = Mod(x * SqrtMinusOne);
        }
        else if (check != numerator)
        {
            return -1;
        }

        if ((int)(x & BigInteger.One) != sign)
        {
            x = Mod(-x);
        }

        return x;
    }

    /// <summary>
    /// The 32 bytes are little-endian y with the x parity in the top bit of the last byte. The
    /// input is copied so that clearing that bit leaves the caller's array untouched. A y ≥ p, or a
    /// y with no x on the curve, is rejected.
    /// </summary>
    private static bool TryDecodePoint(byte[] encoded, out ExtendedPoint point)
    {
        point = default(ExtendedPoint);
        if (encoded == null || encoded.Length != 32)
        {
            return false;
        }

        byte[] buffer = new byte[32];
        Array.Copy(encoded, buffer, 32);
        int sign = buffer[31] >> 7 & 1;
        buffer[31] &= 127;
        BigInteger y = FromLittleEndian(buffer);
        if (y >= FieldPrime)
        {
            return false;
        }

        BigInteger x = RecoverX(y, sign);
        if (x < 0)
        {
            return false;
        }

        point = FromAffine(x, y);
        return true;
    }

    /// <summary>
    /// A trailing zero byte keeps BigInteger's two's-complement constructor from reading the value
    /// as negative. For example, {0xFF} alone would give −1, while {0xFF, 0x00} gives 255.
    /// </summary>
    private static BigInteger FromLittleEndian(byte[] bytes)
    {
        byte[] unsignedBytes = new byte[bytes.Length + 1];
        Array.Copy(bytes, unsignedBytes, bytes.Length);
        return new BigInteger(unsignedBytes);
    }

    /// <summary>
    /// The signature is R (32 bytes) followed by S (32 bytes), and S must be below L. A null
    /// message is treated as empty, and any exception yields false instead of propagating.
    /// </summary>
    internal static bool VerifySignature(byte[] signature, byte[] message, byte[] publicKey)
    {
        try
        {
            if (signature == null || signature.Length != 64)
            {
                return false;
            }

            if (publicKey == null || publicKey.Length != 32)
            {
                return false;
            }

            if (message == null)
            {
                message = new byte[0];
            }

            byte[] encodedR = new byte[32];
            Array.Copy(signature, 0, encodedR, 0, 32);
            byte[] encodedS = new byte[32];
            Array.Copy(signature, 32, encodedS, 0, 32);
            if (!TryDecodePoint(encodedR, out var pointR))
            {
                return false;
            }

            if (!TryDecodePoint(publicKey, out var pointA))
            {
                return false;
            }

            BigInteger s = FromLittleEndian(encodedS);
            if (s >= GroupOrder)
            {
                return false;
            }

            // k = SHA-512(R ‖ A ‖ M) mod L, hashing R and the public key exactly as the caller's
            // bytes give them.
            byte[] hashInput = new byte[64 + message.Length];
            Array.Copy(encodedR, 0, hashInput, 0, 32);
            Array.Copy(publicKey, 0, hashInput, 32, 32);
            Array.Copy(message, 0, hashInput, 64, message.Length);
            byte[] hash;
            using (SHA512 sha = SHA512.Create())
            {
                hash = sha.ComputeHash(hashInput);
            }

            BigInteger k = ModPositive(FromLittleEndian(hash), GroupOrder);
            ExtendedPoint left = ScalarMultiply(s, BasePoint());
            ExtendedPoint right = AddPoints(pointR, ScalarMultiply(k, pointA));
            return PointsEqual(left, right);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// (X:Y:Z:T) stands for the affine point (X/Z, Y/Z) with T = X·Y/Z.
    /// </summary>
    private struct ExtendedPoint
    {
        public BigInteger X;

        public BigInteger Y;

        public BigInteger Z;

        public BigInteger T;
    }
}
