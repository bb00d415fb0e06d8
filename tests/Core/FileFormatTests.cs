using System.Security.Cryptography;
using System.Text;
using NorraLio.Core;
using Xunit;

namespace NorraLio.Tests.Core;

/// <summary>Password and VBA readers the Excel and Word checks use, on data made here.</summary>
public class FileFormatTests
{
    [Theory]
    [InlineData("hash", "secret", true)]
    [InlineData("hash", "Secret", false)]
    [InlineData("legacy", "password", true)]   // Excel's 16-bit hash of "password" is 83AF
    [InlineData("legacy", "passwort", false)]
    [InlineData("none", "secret", null)]
    public void Verify_checks_a_password_against_the_stored_protection(string kind, string tried, bool? expected)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var attrs = kind switch
        {
            "hash" => new Dictionary<string, string>
            {
                ["algorithmName"] = "SHA-512", ["saltValue"] = Convert.ToBase64String(salt),
                ["spinCount"] = "1000", ["hashValue"] = Sha512("secret", salt, 1000),
            },
            "legacy" => new() { ["password"] = "83af" },
            _ => new(),
        };
        Assert.Equal(expected, OoxmlPassword.Verify(tried, attrs.GetValueOrDefault));
    }

    /// <summary>ECMA-376 agile hash: H(salt + UTF-16LE password), then spin times H(previous + counter).</summary>
    static string Sha512(string password, byte[] salt, int spin)
    {
        var h = SHA512.HashData(salt.Concat(Encoding.Unicode.GetBytes(password)).ToArray());
        for (var i = 0; i < spin; i++) h = SHA512.HashData(h.Concat(BitConverter.GetBytes(i)).ToArray());
        return Convert.ToBase64String(h);
    }

    const string Source = "Attribute VB_Name = \"Module1\"\r\nSub 集計()\r\n    MsgBox \"完了\"\r\nEnd Sub\r\n";

    [Theory]
    [InlineData(932)]
    [InlineData(1252)]    // a project marked ANSI with Japanese text is still read as CP932
    public void ReadModules_returns_each_module_source(int codepage)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var dir = new List<byte>();
        void Rec(int id, byte[] data, int extra = 0)
        {
            dir.AddRange(BitConverter.GetBytes((ushort)id));
            dir.AddRange(BitConverter.GetBytes(data.Length - extra));
            dir.AddRange(data);
        }
        Rec(0x0009, new byte[] { 1, 0, 0, 0, 2, 0 }, extra: 2);   // PROJECTVERSION: its size leaves out 2 bytes
        Rec(0x0003, BitConverter.GetBytes((ushort)codepage));
        Rec(0x0019, Encoding.ASCII.GetBytes("Module1"));
        Rec(0x001A, Encoding.ASCII.GetBytes("Module1"));
        Rec(0x0031, BitConverter.GetBytes(7));
        Rec(0x002B, Array.Empty<byte>());
        var module = new byte[7].Concat(Pack(Encoding.GetEncoding(932).GetBytes(Source))).ToArray();

        var modules = VbaProject.ReadModules(Cfb(("dir", Pack(dir.ToArray())), ("Module1", module)));
        Assert.Equal(Source, Assert.Single(modules).Value);
        Assert.True(modules.ContainsKey("module1"));
    }

    [Fact]
    public void Decompress_expands_a_copy_token()
    {
        // container signature, chunk header (compressed, 8 bytes), flags (4th token is a copy),
        // "abc", copy of 6 bytes from 3 back
        var packed = new byte[] { 0x01, 0x05, 0xB0, 0x08, (byte)'a', (byte)'b', (byte)'c', 0x03, 0x20 };
        Assert.Equal("abcabcabc", Encoding.ASCII.GetString(VbaProject.Decompress(packed, 0)));
    }

    /// <summary>An MS-OVBA compressed container of one chunk holding literal tokens only.</summary>
    static byte[] Pack(byte[] data)
    {
        var chunk = data.Chunk(8).SelectMany(part => part.Prepend((byte)0)).ToArray();
        var header = 0xB000 | (chunk.Length + 2 - 3);
        return new byte[] { 1, (byte)header, (byte)(header >> 8) }.Concat(chunk).ToArray();
    }

    /// <summary>A compound file of 512-byte sectors (FAT, directory, mini FAT, mini stream) with two small
    /// streams in a VBA storage, held in the mini stream as real vbaProject.bin files hold them.</summary>
    static byte[] Cfb((string Name, byte[] Data) a, (string Name, byte[] Data) b)
    {
        var mini = new List<byte>();
        var miniFat = new List<int>();
        var starts = new List<int>();
        foreach (var d in new[] { a.Data, b.Data })
        {
            int first = mini.Count / 64, n = (d.Length + 63) / 64;
            starts.Add(first);
            for (var i = 0; i < n; i++) miniFat.Add(i == n - 1 ? -2 : first + i + 1);
            mini.AddRange(d.Concat(new byte[n * 64 - d.Length]));
        }
        var miniSectors = (mini.Count + 511) / 512;
        var f = new byte[512 * (4 + miniSectors)];
        void I(int off, long v, int size = 4) => BitConverter.GetBytes(v).AsSpan(0, size).CopyTo(f.AsSpan(off));
        I(0, unchecked((long)0xE11AB1A1E011CFD0), 8);
        I(0x18, 0x3E, 2); I(0x1A, 3, 2); I(0x1C, 0xFFFE, 2); I(0x1E, 9, 2); I(0x20, 6, 2);
        I(0x2C, 1); I(0x30, 1); I(0x38, 4096); I(0x3C, 2); I(0x40, 1); I(0x44, -2);
        for (var i = 0; i < 109; i++) I(0x4C + i * 4, i == 0 ? 0 : -1);
        // FAT: sector 0 is the FAT, 1 the directory, 2 the mini FAT, then the mini stream's chain
        for (var s = 0; s < 128; s++)
            I(512 + s * 4, s == 0 ? -3 : s is 1 or 2 || s == 2 + miniSectors ? -2 : s < 3 + miniSectors ? s + 1 : -1);
        void Entry(int i, string name, int type, int child, int right, int start, int size)
        {
            var o = 1024 + i * 128;
            Encoding.Unicode.GetBytes(name).CopyTo(f, o);
            I(o + 64, (name.Length + 1) * 2, 2); f[o + 66] = (byte)type; f[o + 67] = 1;
            I(o + 68, -1); I(o + 72, right); I(o + 76, child); I(o + 116, start); I(o + 120, size);
        }
        Entry(0, "Root Entry", 5, 1, -1, 3, mini.Count);
        Entry(1, "VBA", 1, 2, -1, -2, 0);
        Entry(2, a.Name, 2, -1, 3, starts[0], a.Data.Length);
        Entry(3, b.Name, 2, -1, -1, starts[1], b.Data.Length);
        for (var i = 0; i < 128; i++) I(1536 + i * 4, i < miniFat.Count ? miniFat[i] : -1);
        mini.CopyTo(f, 2048);
        return f;
    }
}
