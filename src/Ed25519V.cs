/*
 * Checks Ed25519 signatures with BigInteger arithmetic modulo 2^255−19. Verify decodes the public
 * key and the signature's R half into extended points with Decode, and parses S. It hashes R, key
 * and message with SHA-512, reduced mod L, then compares S·B with R + k·A using Mul and Add.
 */
using System;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;

// RFC 8032 Ed25519 verify (iterative, no recursion)
internal static class Ed25519V
{
    static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    /// <summary>
    /// C# % keeps the dividend's sign, so a negative remainder is shifted up; e.g. -3 becomes P-3.
    /// </summary>
    static BigInteger Mod(BigInteger a) { BigInteger r = a % P; return r < 0 ? r + P : r; }
    /// <summary>
    /// Fermat inverse a^(P-2); zero maps to zero.
    /// </summary>
    static BigInteger Inv(BigInteger a) { return BigInteger.ModPow((a % P + P) % P, P - 2, P); }
    static readonly BigInteger D = Mod(-121665 * Inv(121666));
    static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);
    struct Pt { public BigInteger X, Y, Z, T; }
    /// <summary>
    /// Extended-coordinate addition with T = XY/Z; it also handles p == q, which Mul uses for
    /// doubling.
    /// </summary>
    static Pt Add(Pt p, Pt q)
    {
        BigInteger A = Mod((p.Y - p.X) * (q.Y - q.X));
        BigInteger B = Mod((p.Y + p.X) * (q.Y + q.X));
        BigInteger C = Mod(p.T * 2 * D * q.T);
        BigInteger DD = Mod(p.Z * 2 * q.Z);
        BigInteger E = B - A, F = DD - C, G = DD + C, H = B + A;
        return new Pt { X = Mod(E * F), Y = Mod(G * H), T = Mod(E * H), Z = Mod(F * G) };
    }
    static Pt Mul(BigInteger s, Pt p)
    {
        Pt q = new Pt { X = 0, Y = 1, Z = 1, T = 0 }; // identity
        Pt b = p;
        // Reads s from its lowest bit and adds the matching power-of-two multiple; s=5 adds b and
        // 4b, and s=0 returns the identity.
        while (s > 0) { if (!s.IsEven) q = Add(q, b); b = Add(b, b); s >>= 1; }
        return q;
    }
    static bool Equal(Pt p, Pt q)
    {
        // Cross-multiplying compares X/Z and Y/Z without an inversion.
        return Mod(p.X * q.Z - q.X * p.Z) == 0 && Mod(p.Y * q.Z - q.Y * p.Z) == 0;
    }
    static BigInteger LE(byte[] b, int off, int len)
    {
        // The extra zero high byte keeps BigInteger's two's-complement parse nonnegative.
        byte[] tmp = new byte[len + 1]; // ensure positive (sign byte = 0)
        Array.Copy(b, off, tmp, 0, len);
        return new BigInteger(tmp);
    }
    static bool Decode(byte[] s, out Pt pt)
    {
        pt = new Pt();
        if (s.Length != 32) return false;
        byte[] sb = (byte[])s.Clone();
        // The top bit holds the parity of x; the other 255 bits hold y.
        int sign = (sb[31] >> 7) & 1;
        sb[31] &= 0x7f;
        BigInteger y = LE(sb, 0, 32);
        if (y >= P) return false;
        BigInteger u = Mod(y * y);
        BigInteger v = Mod(u - 1);
        BigInteger w = Mod(D * u + 1);
        BigInteger v3 = Mod(w * w * w);
        BigInteger xx = Mod(v * Mod(v3 * v3 * w));
        // Candidate root of v/w from one exponentiation by (P-5)/8; if w·x² gives -v instead,
        // multiplying by sqrt(-1) corrects it.
        BigInteger x = Mod(v * v3 * BigInteger.ModPow(xx, (P - 5) / 8, P));
        BigInteger vx2 = Mod(w * x * x);
        if (vx2 != v)
        {
            if (vx2 == Mod(-v)) x = Mod(x * SqrtM1);
            else return false;
        }
        // x=0 has no odd negation, so a set sign bit cannot be satisfied.
        if (x.IsZero && sign == 1) return false;
        if ((int)(x % 2) != sign) x = Mod(-x);
        pt = new Pt { X = x, Y = y, Z = 1, T = Mod(x * y) };
        return true;
    }
    static Pt Base()
    {
        // The base point has y=4/5 and even x, so the sign bit stays 0.
        BigInteger By = Mod(4 * Inv(5));
        byte[] b = By.ToByteArray();
        byte[] enc = new byte[32];
        Array.Copy(b, enc, Math.Min(32, b.Length));
        Pt pt; Decode(enc, out pt);
        return pt;
    }
    public static bool Verify(byte[] pub, byte[] msg, byte[] sig)
    {
        if (pub.Length != 32 || sig.Length != 64) return false;
        Pt A;
        if (!Decode(pub, out A)) return false;
        Pt R;
        byte[] Rb = new byte[32];
        Array.Copy(sig, 0, Rb, 0, 32);
        if (!Decode(Rb, out R)) return false;
        BigInteger S = LE(sig, 32, 32);
        // S at or above the group order is rejected.
        if (S >= L) return false;
        byte[] hin = new byte[64 + msg.Length];
        Array.Copy(sig, 0, hin, 0, 32);
        Array.Copy(pub, 0, hin, 32, 32);
        Array.Copy(msg, 0, hin, 64, msg.Length);
        byte[] h;
        using (SHA512 sha = SHA512.Create()) h = sha.ComputeHash(hin);
        BigInteger k = LE(h, 0, 64) % L;
        Pt lhs = Mul(S, Base());
        Pt rhs = Add(R, Mul(k, A));
        // Compares S·B with R + k·A directly, with no cofactor multiplication.
        return Equal(lhs, rhs);
    }
}
