/*
 * Verifies Ed25519 signatures using BigInteger arithmetic on the Edwards curve over the prime
 * field 2^255 - 19. Points are four-element arrays in extended coordinates (X, Y, Z, T).
 * Decompresser turns 32-byte encodings into points through X, and Multiplier builds scalar
 * multiples from Ajouter. Verifier then compares s·B with R + H(R‖A‖M)·A. Static fields initialize
 * in declaration order, so B, whose PointBase needs p, d and RacineM1, must stay declared last.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

// Vérification des signatures Ed25519 (signature jointe : R puis S, cf. RFC 8032). Ne sert qu'à vérifier, jamais à signer.
internal static class Ed25519
{
    private static readonly BigInteger p = BigInteger.Pow(2, 255) - 19;
    private static readonly BigInteger q = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    private static readonly BigInteger d = Mod(-121665 * BigInteger.ModPow(121666, p - 2, p));
    /// <summary>
    /// Square root of -1 modulo p: when the first candidate x in X gives x² = -u, multiplying it by
    /// this value gives a root of u.
    /// </summary>
    private static readonly BigInteger RacineM1 = BigInteger.ModPow(2, (p - 1) / 4, p);
    private static readonly BigInteger[] B = PointBase();

    private static BigInteger Mod(BigInteger a)
    {
        // C# % keeps the dividend's sign, so adding p and reducing again brings negative values
        // into 0..p-1; for -3 the result is p - 3.
        return ((a % p) + p) % p;
    }

    private static BigInteger Entier(byte[] octets, int debut, int longueur)
    {
        // One extra zero byte stays on top so the little-endian bytes read as a non-negative
        // number even when the last copied byte has its high bit set.
        byte[] tampon = new byte[longueur + 1];
        Array.Copy(octets, debut, tampon, 0, longueur);
        return new BigInteger(tampon);
    }

    private static BigInteger H(byte[] m)
    {
        using (SHA512 sha = SHA512.Create())
        {
            byte[] h = sha.ComputeHash(m);
            return Entier(h, 0, h.Length) % q;
        }
    }

    private static BigInteger[] Ajouter(BigInteger[] P, BigInteger[] Q)
    {
        BigInteger a = Mod((P[1] - P[0]) * (Q[1] - Q[0]));
        BigInteger b = Mod((P[1] + P[0]) * (Q[1] + Q[0]));
        BigInteger c = Mod(2 * P[3] * Q[3] * d);
        BigInteger e = Mod(2 * P[2] * Q[2]);
        BigInteger f = b - a;
        BigInteger g = e - c;
        BigInteger h = e + c;
        BigInteger i = b + a;
        return new BigInteger[] { Mod(f * g), Mod(h * i), Mod(g * h), Mod(f * i) };
    }

    private static BigInteger[] Multiplier(BigInteger s, BigInteger[] P)
    {
        // Starts at the neutral point (0,1,1,0) and adds P for each set bit of s from the lowest,
        // doubling P each step; s = 5 adds P and 4P, s = 0 returns the neutral point.
        BigInteger[] R = { 0, 1, 1, 0 };
        while (s > 0)
        {
            if (!s.IsEven)
            {
                R = Ajouter(R, P);
            }
            P = Ajouter(P, P);
            s >>= 1;
        }
        return R;
    }

    private static BigInteger? X(BigInteger y, int signe)
    {
        if (y >= p)
        {
            return null;
        }
        // Solves x² = (y² - 1)/(d·y² + 1), the inverse coming from the exponent p - 2.
        BigInteger u = Mod((y * y - 1) * BigInteger.ModPow((d * y * y) + 1, p - 2, p));
        if (u.IsZero)
        {
            return signe == 0 ? BigInteger.Zero : (BigInteger?)null;
        }
        BigInteger x = BigInteger.ModPow(u, (p + 3) / 8, p);
        if (!Mod((x * x) - u).IsZero)
        {
            x = Mod(x * RacineM1);
        }
        if (!Mod((x * x) - u).IsZero)
        {
            return null;
        }
        // The sign bit selects the parity of x; p - x has the other parity because p is odd.
        return (x.IsEven ? 0 : 1) != signe ? p - x : x;
    }

    private static BigInteger[] PointBase()
    {
        BigInteger y = Mod(4 * BigInteger.ModPow(5, p - 2, p));
        BigInteger x = X(y, 0).Value;
        return new BigInteger[] { x, y, 1, Mod(x * y) };
    }

    private static BigInteger[] Decompresser(byte[] s, int debut)
    {
        BigInteger y = Entier(s, debut, 32);
        // Bit 255 of the encoding is the sign of x; the lower 255 bits are y.
        int signe = (int)(y >> 255);
        y &= (BigInteger.One << 255) - 1;
        BigInteger? x = X(y, signe);
        return x == null ? null : new BigInteger[] { x.Value, y, 1, Mod(x.Value * y) };
    }

    public static bool Verifier(byte[] clePublique, byte[] message, byte[] signature)
    {
        if (clePublique.Length != 32 || signature.Length != 64)
        {
            return false;
        }
        BigInteger[] A = Decompresser(clePublique, 0);
        BigInteger[] R = Decompresser(signature, 0);
        BigInteger s = Entier(signature, 32, 32);
        // s must already be below the group order q; a larger s is rejected, not reduced.
        if (A == null || R == null || s >= q)
        {
            return false;
        }
        byte[] contenant = new byte[64 + message.Length];
        Array.Copy(signature, 0, contenant, 0, 32);
        Array.Copy(clePublique, 0, contenant, 32, 32);
        Array.Copy(message, 0, contenant, 64, message.Length);
        BigInteger[] gauche = Multiplier(s, B);
        BigInteger[] droite = Ajouter(R, Multiplier(H(contenant), A));
        // Projective points are equal when X1·Z2 = X2·Z1 and Y1·Z2 = Y2·Z1, which avoids inverting
        // Z.
        return Mod((gauche[0] * droite[2]) - (droite[0] * gauche[2])).IsZero
            && Mod((gauche[1] * droite[2]) - (droite[1] * gauche[2])).IsZero;
    }
}
