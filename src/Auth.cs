/*
 * Verifies two kinds of login held in JSON auth nodes: an operator password checked against a
 * scrypt hash, and a staff code. VerifyAdmin reads the salt, hash and cost settings from its node
 * and passes them to Scrypt.Derive. It then compares the 32-byte result with the stored hash
 * through TimingEqHex. VerifyStaff first tries the staff code against a list of PBKDF2 hashes and,
 * if none matches, falls back to a time-based one-time code.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RalleTec.Lock;

/// <summary>Operator password + staff code verification for the sealed login
/// blob.</summary>
public static class Auth
{
    /// <summary>salt (hex) → scrypt → 256-bit, compared in constant time
    /// against the stored hex hash.</summary>
    public static bool VerifyAdmin(string? password, JsonNode adminAuth)
    {
        if (string.IsNullOrEmpty(password))
        {
            return false;
        }

        if (adminAuth is not JsonObject a)
        {
            return false;
        }

        // {"none":true} = passwordless admin: no password verifies.
        if (a["none"] is JsonValue nv && nv.TryGetValue<bool>(out var none) && none)
        {
            return false;
        }

        var hashStr = a["hash"] is JsonValue hv && hv.TryGetValue<string>(out var hh) ? hh : null;
        var saltStr = a["salt"] is JsonValue sv && sv.TryGetValue<string>(out var ss) ? ss : null;
        if (hashStr == null || saltStr == null)
        {
            return false;
        }

        // Cost parameters fall back to N=16384, r=8 and p=1 when they are missing or are not
        // integers. With those defaults, RoMix allocates 128*8*16384 = 16,777,216 bytes.
        var n = Int(a, "N", 16384);
        var r = Int(a, "r", 8);
        var p = Int(a, "p", 1);
        // Bad hex in the salt, or an N that is not a power of two, throws inside this try and
        // yields false.
        try
        {
            var derived = Scrypt.Derive(Encoding.UTF8.GetBytes(password), Convert.FromHexString(saltStr), n, r, p, 32);
            return TimingEqHex(hashStr, derived);
        }
        catch
        {
            return false;
        }
    }

    public static bool TimingEqHex(string a, byte[] b)
    {
        try
        {
            var x = Convert.FromHexString(a);
            // The fixed-time comparison runs only when the lengths are equal. A hash of the wrong
            // size or invalid hex returns false instead of throwing.
            return x.Length == b.Length && CryptographicOperations.FixedTimeEquals(x, b);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Returns the matched staff name, or null.</summary>
    public static string? VerifyStaff(string? code, JsonNode staffAuth)
    {
        if (staffAuth is not JsonObject s)
        {
            return null;
        }

        var entered = (code ?? "").Trim();
        // The hashed path runs only for 4 to 8 digits after trimming, so a code like 12a4 skips
        // straight to the one-time code check.
        if (Regex.IsMatch(entered, "^\\d{4,8}$") && s["salt"] is JsonValue sv && sv.TryGetValue<string>(out var salt) && salt != null)
        {
            var iter = Int(s, "iterations", 20000);
            // ToHexString produces uppercase hex, which is lowered here. The case-insensitive
            // compare below also accepts stored hashes in either case.
            var key = Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(entered, Convert.FromHexString(salt), iter, HashAlgorithmName.SHA256, 32)).ToLowerInvariant();
            if (s["codes"] is JsonArray codes)
            {
                foreach (var node in codes)
                {
                    if (node is not JsonObject c)
                    {
                        continue;
                    }
                    if (c["hash"] is JsonValue h && h.TryGetValue<string>(out var hx) && string.Equals(hx, key, StringComparison.OrdinalIgnoreCase))
                    {
                        // The first matching entry wins. An entry without a string name is
                        // reported as Staff.
                        return c["name"] is JsonValue nm && nm.TryGetValue<string>(out var nm2) ? nm2 : "Staff";
                    }
                }
            }
        }

        // One-time TOTP code: hex secret, 6-digit code, ±1 step window.
        if (s["totpSecret"] is JsonValue tv && tv.TryGetValue<string>(out var secretHex) && !string.IsNullOrEmpty(secretHex) && entered.Length > 0)
        {
            // The default step is 300 seconds. At Unix time 1000 the counter is 3, and counters 3,
            // 2 and 4 are tried in that order.
            var step = Int(s, "totpStep", 300);
            var nowStep = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / step;
            var secret = Convert.FromHexString(secretHex);
            foreach (var drift in new[] { 0, -1, 1 })
            {
                // Shorter input is left-padded, so 123 is compared as 000123. Input longer than
                // six characters can never equal the six-digit code.
                if (Totp(secret, nowStep + drift) == entered.PadLeft(6, '0'))
                {
                    return "One-time code";
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns def when the key is absent or its value cannot be read as an int.
    /// </summary>
    private static int Int(JsonObject a, string k, int def)
    {
        if (a[k] is JsonValue jv && jv.TryGetValue<int>(out var v))
        {
            return v;
        }
        return def;
    }

    private static string Totp(byte[] key, long counter)
    {
        // Writes the counter big-endian into eight bytes, with the lowest byte last.
        var buf = new byte[8];
        for (var i = 7; i >= 0; i--)
        {
            buf[i] = (byte)(counter & 0xff);
            counter >>= 8;
        }
        var mac = HMACSHA1.HashData(key, buf);
        // The low four bits of the last MAC byte pick an offset from 0 to 15. The four bytes
        // starting there, with the top bit cleared, form a 31-bit number that is reduced to six
        // digits.
        var off = mac[^1] & 0x0f;
        var bin = (mac[off] & 0x7f) << 24 | mac[off + 1] << 16 | mac[off + 2] << 8 | mac[off + 3];
        return (bin % 1000000).ToString("D6");
    }
}

/// <summary>Scrypt (RFC 7914) — PBKDF2-SHA256 + Salsa20/8
/// BlockMix/ROMix.</summary>
public static class Scrypt
{
    public static byte[] Derive(byte[] pass, byte[] salt, int N, int r, int p, int dkLen)
    {
        // N must be a power of two of at least 2, because RoMix masks with N - 1 as a modulus. For
        // example, 16384 passes and 1000 throws.
        if (N < 2 || (N & (N - 1)) != 0)
        {
            throw new ArgumentException("N");
        }
        var blockLen = 128 * r;
        // B holds p independent blocks of 128*r bytes each. They are mixed in place and then used
        // as the salt of the final PBKDF2.
        var B = Pbkdf2(pass, salt, 1, p * blockLen);
        for (var i = 0; i < p; i++)
        {
            RoMix(B, i * blockLen, N, r);
        }
        return Pbkdf2(pass, B, 1, dkLen);
    }

    private static byte[] Pbkdf2(byte[] pass, byte[] salt, int iter, int len)
    {
        return Rfc2898DeriveBytes.Pbkdf2(pass, salt, iter, HashAlgorithmName.SHA256, len);
    }

    private static void RoMix(byte[] B, int off, int N, int r)
    {
        var blockLen = 128 * r;
        var x = new byte[blockLen];
        var v = new byte[N * blockLen];
        var tmp = new byte[blockLen];
        Buffer.BlockCopy(B, off, x, 0, blockLen);
        // The first pass stores each of the N successive states in v before mixing it.
        for (var i = 0; i < N; i++)
        {
            Buffer.BlockCopy(x, 0, v, i * blockLen, blockLen);
            BlockMix(x, r, tmp);
            Buffer.BlockCopy(tmp, 0, x, 0, blockLen);
        }
        for (var i = 0; i < N; i++)
        {
            // The second pass reads the first four bytes of the last 64-byte chunk as an index,
            // masked to 0..N-1. It XORs the stored state at that index into x before mixing.
            var j = (int)BitConverter.ToUInt32(x, (2 * r - 1) * 64) & (N - 1);
            Xor(x, 0, v, j * blockLen, blockLen);
            BlockMix(x, r, tmp);
            Buffer.BlockCopy(tmp, 0, x, 0, blockLen);
        }
        Buffer.BlockCopy(x, 0, B, off, blockLen);
    }

    private static void BlockMix(byte[] B, int r, byte[] Y)
    {
        var x = new byte[64];
        // x starts as the last 64-byte chunk. Each chunk is XORed in and hashed; even-indexed
        // outputs go to the first half of Y and odd ones to the second. For r = 8, outputs 0, 1, 2
        // and 3 land in chunks 0, 8, 1 and 9.
        Buffer.BlockCopy(B, (2 * r - 1) * 64, x, 0, 64);
        var t = new byte[64];
        for (var i = 0; i < 2 * r; i++)
        {
            Xor(x, 0, B, i * 64, 64);
            Salsa20_8(x, t);
            var dst = (i % 2 == 0 ? i / 2 : r + (i - 1) / 2) * 64;
            Buffer.BlockCopy(x, 0, Y, dst, 64);
        }
    }

    private static void Xor(byte[] a, int ao, byte[] b, int bo, int n)
    {
        for (var i = 0; i < n; i++)
        {
            a[ao + i] ^= b[bo + i];
        }
    }

    private static void Salsa20_8(byte[] x, byte[] tmp)
    {
        var w = new uint[16];
        for (var i = 0; i < 16; i++)
        {
            w[i] = BitConverter.ToUInt32(x, i * 4);
        }
        var z = (uint[])w.Clone();
        // Four passes, each a column round followed by a row round, give eight rounds in total.
        for (var i = 0; i < 8; i += 2)
        {
            QR(z, 4, 0, 12, 8);
            QR(z, 9, 5, 1, 13);
            QR(z, 14, 10, 6, 2);
            QR(z, 3, 15, 11, 7);
            QR(z, 1, 0, 3, 2);
            QR(z, 6, 5, 4, 7);
            QR(z, 11, 10, 9, 8);
            QR(z, 12, 15, 14, 13);
        }
        // Adds the input words back and writes the sum over x.
        for (var i = 0; i < 16; i++)
        {
            w[i] += z[i];
            BitConverter.TryWriteBytes(x.AsSpan(i * 4, 4), w[i]);
        }
    }

    private static void QR(uint[] z, int b, int a, int d, int c)
    {
        // Each step adds two words, rotates the sum left and XORs it into a third word. The
        // updated word then feeds the next step.
        z[b] ^= Rot(z[a] + z[d], 7);
        z[c] ^= Rot(z[b] + z[a], 9);
        z[d] ^= Rot(z[c] + z[b], 13);
        z[a] ^= Rot(z[d] + z[c], 18);
    }

    private static uint Rot(uint x, int n)
    {
        // Rotation amounts here are 7, 9, 13 or 18, so both shifts stay within 1..31.
        return (x << n) | (x >> (32 - n));
    }
}
