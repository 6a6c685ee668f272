/*
 * Verifies Ed25519 signatures with System.Numerics big integers over the prime field 2^255 − 19.
 * Points are four-element arrays in extended coordinates X, Y, Z, T, where x = X/Z, y = Y/Z and T
 * = XY/Z. Verify decompresses the public key and the R half of the signature, and hashes R, the
 * key and the message with SHA-512 into a scalar. It then checks the verification equation using
 * scalar multiplication and point addition.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace Quarolix.License
{
    // 純 C# 實作的 Ed25519 簽章驗證，不依賴平台的 Ed25519 API。
    // 這裡只做驗證、不做簽署。
    internal static class XyEd25519
    {
        static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
        static readonly BigInteger Q = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        static readonly BigInteger D = Mod(-121665 * Inv(121666));
        static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);
        static readonly BigInteger[] G;
        /// <summary>
        /// Runs after the field initializers, which run in textual order, so P, D and SqrtM1
        /// already exist when the base point is recovered from y = 4/5 with even x.
        /// </summary>
        static XyEd25519()
        {
            BigInteger gy = Mod(4 * Inv(5));
            BigInteger gx = RecoverX(gy, 0);
            G = new BigInteger[] { gx, gy, BigInteger.One, Mod(gx * gy) };
        }

        /// <summary>
        /// In C#, % keeps the sign of the dividend, so negative remainders are shifted into 0..P−1.
        /// </summary>
        static BigInteger Mod(BigInteger a) { BigInteger r = a % P; return r.Sign < 0 ? r + P : r; }
        /// <summary>
        /// Inverts by Fermat's little theorem as a^(P−2); zero maps to zero.
        /// </summary>
        static BigInteger Inv(BigInteger a) { return BigInteger.ModPow(Mod(a), P - 2, P); }

        // 四元擴充座標（無除法）
        static BigInteger[] Add(BigInteger[] p, BigInteger[] q)
        {
            // This is a unified formula, so it also doubles a point when both arguments are the
            // same.
            BigInteger A = Mod((p[1] - p[0]) * (q[1] - q[0]));
            BigInteger B = Mod((p[1] + p[0]) * (q[1] + q[0]));
            BigInteger C = Mod(2 * p[3] * q[3] * D);
            BigInteger Dd = Mod(2 * p[2] * q[2]);
            BigInteger E = B - A, F = Dd - C, H = Dd + C, I = B + A;
            return new BigInteger[] { Mod(E * F), Mod(H * I), Mod(F * H), Mod(E * I) };
        }
        static BigInteger[] Mul(BigInteger s, BigInteger[] p)
        {
            // Starts from the neutral point (0, 1) and adds p for each set bit from the lowest up,
            // doubling p at every step; s = 0 returns the neutral point.
            BigInteger[] q = new BigInteger[] { BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero };
            while (s.Sign > 0)
            {
                if (!s.IsEven) q = Add(q, p);
                p = Add(p, p);
                s >>= 1;
            }
            return q;
        }
        static bool PointEqual(BigInteger[] p, BigInteger[] q)
        {
            // Compares X/Z and Y/Z by cross-multiplying, so no inversion is needed.
            BigInteger a = Mod(p[0] * q[2] - q[0] * p[2]); if (!a.IsZero) return false;
            BigInteger b = Mod(p[1] * q[2] - q[1] * p[2]); return b.IsZero;
        }

        // 由 y 還原 x；sign 為 x 的最低位元；無解或反推對不上回 -1
        static BigInteger RecoverX(BigInteger y, int sign)
        {
            // Rejects y ≥ P. Here x2 = (y²−1)/(dy²+1), and x = 0 is valid only with sign 0.
            if (y >= P) return BigInteger.MinusOne;
            BigInteger x2 = Mod((y * y - 1) * Inv(D * y * y + 1));
            if (x2.IsZero) return sign == 0 ? BigInteger.Zero : BigInteger.MinusOne;
            // Takes the candidate root x2^((P+3)/8); if its square comes out as −x2, multiplying
            // by √−1 corrects it.
            BigInteger x = BigInteger.ModPow(x2, (P + 3) / 8, P);
            BigInteger c = Mod(x * x - x2);
            if (!c.IsZero) x = Mod(x * SqrtM1);
            if (!Mod(x * x - x2).IsZero) return BigInteger.MinusOne;
            if ((int)(x & 1) != sign) x = P - x;
            return x;
        }

        // 取出 b[off..off+len) 並解成有號大數（確保最高位元組不被誤判為負數）
        static BigInteger FromLE(byte[] b, int off, int len)
        {
            // The extra zero byte stops the top bit from being read as a sign.
            byte[] x = new byte[len + 1];
            Buffer.BlockCopy(b, off, x, 0, len);
            return new BigInteger(x);
        }

        static BigInteger[] Decompress(byte[] b, int off)
        {
            byte[] c = new byte[32];
            Buffer.BlockCopy(b, off, c, 0, 32);
            // Bit 255 holds the sign of x and is cleared before y is read; working on a copy
            // leaves the caller's bytes unchanged.
            int sign = c[31] >> 7;
            c[31] &= 127;
            BigInteger y = FromLE(c, 0, 32);
            BigInteger x = RecoverX(y, sign);
            if (x.Sign < 0) return null;
            return new BigInteger[] { x, y, BigInteger.One, Mod(x * y) };
        }

        static BigInteger HashModQ(byte[] a, byte[] b, byte[] c)
        {
            byte[] all = new byte[a.Length + b.Length + c.Length];
            Buffer.BlockCopy(a, 0, all, 0, a.Length);
            Buffer.BlockCopy(b, 0, all, a.Length, b.Length);
            Buffer.BlockCopy(c, 0, all, a.Length + b.Length, c.Length);
            byte[] h;
            using (SHA512 sha = SHA512.Create()) { h = sha.ComputeHash(all); }
            return FromLE(h, 0, 64) % Q;
        }

        // 驗證一段 Ed25519 簽章；publicKey 32 位元組、signature 64 位元組
        public static bool Verify(byte[] publicKey, byte[] msg, byte[] signature)
        {
            // Any exception from malformed input returns false.
            try
            {
                if (publicKey == null || msg == null || signature == null) return false;
                if (publicKey.Length != 32 || signature.Length != 64) return false;
                BigInteger[] A = Decompress(publicKey, 0);
                if (A == null) return false;
                BigInteger[] R = Decompress(signature, 0);
                if (R == null) return false;
                BigInteger s = FromLE(signature, 32, 32);
                // Scalars of Q or more are rejected, not reduced.
                if (s >= Q) return false;
                byte[] Rs = new byte[32];
                Buffer.BlockCopy(signature, 0, Rs, 0, 32);
                BigInteger h = HashModQ(Rs, publicKey, msg);
                // Accepts when [s]G equals R + [h]A.
                return PointEqual(Mul(s, G), Add(R, Mul(h, A)));
            }
            catch { return false; }
        }
    }
}
