/*
 * Checks a candidate password against the values stored on an OOXML protection element. Verify
 * reads the attributes through a lookup that the caller supplies. When the algorithm, hash, salt
 * and spin count are all present, it runs the iterated salted hash in VerifyHash. When that set is
 * incomplete, it falls back to the four-hex-digit legacy hash through VerifyLegacy, and it returns
 * null when neither form is stored. HasPassword only tests whether the attributes exist, and no
 * state is kept between calls.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace NorraLio.Core;

/// <summary>
/// OOXML のパスワード照合。Excel / Word / PowerPoint が共用する方式。
///
/// <list type="bullet">
///   <item>Excel  : sheetProtection / workbookProtection</item>
///   <item>Word   : w:documentProtection</item>
///   <item>PowerPoint: p:modifyVerifier</item>
/// </list>
/// </summary>
public static class OoxmlPassword
{
    /// <summary>
    /// saltValue + password（UTF-16LE）を指定のアルゴリズムでハッシュし、反復番号を付けて
    /// <paramref name="spinCount"/> 回繰り返し、hashValue と一致するか返す。
    /// </summary>
    public static bool VerifyHash(string password, string algorithmName, string hashValueB64, string saltValueB64, int spinCount)
    {
        // Dashes are removed and the name is upper-cased, so "SHA-512" and "sha512" both pick
        // SHA512; any other name throws NotSupportedException.
        using var hash = algorithmName.Replace("-", "").ToUpperInvariant() switch
        {
            "SHA512" => (HashAlgorithm)SHA512.Create(),
            "SHA384" => SHA384.Create(),
            "SHA256" => SHA256.Create(),
            "SHA1" => SHA1.Create(),
            "MD5" => MD5.Create(),
            _ => throw new NotSupportedException("未対応のハッシュ: " + algorithmName),
        };

        var salt = Convert.FromBase64String(saltValueB64);
        // Encoding.Unicode is UTF-16LE, two bytes per character, with no byte-order mark.
        var pwd = Encoding.Unicode.GetBytes(password);

        // The first hash covers the salt bytes followed by the password bytes.
        var buf = hash.ComputeHash(Concat(salt, pwd));
        var iter = new byte[4];
        // Each round hashes the previous digest with the round index appended as a 4-byte
        // little-endian integer; for example i = 258 appends 02 01 00 00. A spinCount of zero or
        // less leaves only the first hash.
        for (var i = 0; i < spinCount; i++)
        {
            iter[0] = (byte)i;
            iter[1] = (byte)(i >> 8);
            iter[2] = (byte)(i >> 16);
            iter[3] = (byte)(i >> 24);
            buf = hash.ComputeHash(Concat(buf, iter));
        }
        // The digest is compared as an exact, case-sensitive Base64 string.
        return Convert.ToBase64String(buf) == hashValueB64;
    }

    /// <summary>旧形式（16 進 4 桁）。大文字小文字を区別せずに比べる。</summary>
    public static bool VerifyLegacy(string password, string hex)
    {
        return string.Equals(LegacyHash(password), hex, StringComparison.OrdinalIgnoreCase);
    }

    public static string LegacyHash(string password)
    {
        var hash = 0;
        // Encoding.ASCII replaces any non-ASCII character with '?' before hashing.
        var bytes = Encoding.ASCII.GetBytes(password);
        for (var i = 0; i < bytes.Length; i++)
        {
            // Each byte is shifted left by its position plus one, and any bits at 15 or above are
            // folded back into the low 15 bits. For "A" at index 0, v = 0x82 and hi = 0.
            var v = bytes[i] << (i + 1);
            var hi = v >> 15;
            v &= 0x7FFF;
            hash ^= v | hi;
        }
        // The length and the constant are XORed in last. For "A": 0x82 ^ 1 ^ 0xCE4B gives 0xCEC8.
        hash ^= bytes.Length;
        hash ^= 0xCE4B;
        return hash.ToString("X4");
    }

    /// <summary>
    /// 既知のパスワードと保護要素の保存値を照合する。
    ///
    /// <para>保護要素はアプリごとに属性の綴りが違うので、取り出し方だけ呼び出し側に任せる。</para>
    /// <para>返り値: null は「属性がない（保護されていない）」、true/false は照合結果。</para>
    /// </summary>
    public static bool? Verify(string password, Func<string, string?> attr)
    {
        var algo = attr("algorithmName");
        var hash = attr("hashValue");
        var salt = attr("saltValue");
        var spin = attr("spinCount");
        if (algo is not null && hash is not null && salt is not null && spin is not null)
        {
            // int.Parse throws on a non-numeric spinCount, and the exception reaches the caller.
            return VerifyHash(password, algo, hash, salt, int.Parse(spin));
        }
        // The legacy form is tried only when the set of four modern attributes is incomplete.
        if (attr("password") is { } legacy)
        {
            return VerifyLegacy(password, legacy);
        }
        return null;
    }

    /// <summary>パスワードが掛かっているか。中身を見るのではなく、属性の有る無ししか見ません。</summary>
    public static bool HasPassword(Func<string, string?> attr)
        => attr("hashValue") != null || attr("password") != null;

    /// <summary>
    /// Allocates a new array on every call, once per spin round.
    /// </summary>
    private static byte[] Concat(byte[] a, byte[] b)
    {
        var r = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, r, 0, a.Length);
        Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
        return r;
    }
}
