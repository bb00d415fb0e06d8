/*
 * Pulls the source text of each VBA module out of a vbaProject.bin compound file. The nested Cfb
 * class parses the container's header, FAT, DIFAT, directory and mini stream up front, and
 * ReadStream then walks a storage path from the root entry to one stream's bytes. ReadModules
 * reads the VBA/dir stream, decompresses it with Decompress, and collects each module's name,
 * stream name and text offset. It then decompresses each module stream from that offset and
 * decodes the text with the project code page. Decode and Enc handle the code page choice, with a
 * fallback to CP932 and to Latin-1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NorraLio.Core;

/// <summary>
/// VBA プロジェクト(vbaProject.bin)から各コードモジュールのソースを抜き出す。
///
/// 方針: vbaProject.bin(CFB)を自前でパースし dir を解凍して
///   MODULENAME・MODULESTREAMNAME・MODULEOFFSET を読み、
///   各モジュールストリームを解凍してコードページでデコードして返す。
///   コードページが 1252 なのに非 ASCII を含む場合は CP932 を試す。
/// </summary>
public static class VbaProject
{
    /// <summary>CFB コンテナから指定名のストリームを取り出す。</summary>
    public static byte[] ReadCompoundStream(byte[] file, string name) =>
        new Cfb(file).ReadStream(name);

    /// <summary>モジュール名 → ソース を返す。</summary>
    public static Dictionary<string, string> ReadModules(byte[] vbaProjectBin)
    {
        var cfb = new Cfb(vbaProjectBin);
        // The dir stream is one compressed container from offset 0, read as records of a 2-byte id
        // and a 4-byte length followed by the data.
        var dir = Decompress(cfb.ReadStream("VBA", "dir"), 0);
        var cp = 1252;                                   // CP932 入りなら 932 のはず
        var modules = new List<(string Name, string Stream, int TextOffset)>();
        string? name = null, stream = null;
        int textOff = 0;
        int off = 0;
        while (off + 6 <= dir.Length)
        {
            int id = BitConverter.ToUInt16(dir, off);
            int len = BitConverter.ToInt32(dir, off + 2);
            off += 6;
            // The data of this record runs two bytes past its length field, so the skip adds 2;
            // otherwise every later record would be read out of step.
            if (id == 0x0009) { off += len + 2; continue; } // PROJECTVERSION
            if (off + len > dir.Length) break;
            switch (id)
            {
                case 0x0003: cp = BitConverter.ToUInt16(dir, off); break;        // PROJECTCODEPAGE
                // Names decode with the code page in effect at this point, so a PROJECTCODEPAGE
                // record must come before the module records for them to decode with it.
                case 0x0019: name = Enc(cp).GetString(dir, off, len); break;     // MODULENAME
                case 0x001A: stream = Enc(cp).GetString(dir, off, len); break;   // MODULESTREAMNAME
                // This is where the compressed source container starts inside the module stream;
                // the bytes before it are not passed to Decompress.
                case 0x0031: textOff = BitConverter.ToInt32(dir, off); break;    // MODULEOFFSET
                // A module is added only when both its name and its stream name were seen; the
                // fields are cleared so values do not carry over into the next module.
                case 0x002B:                                                     // __MODULE 終端
                    if (name != null && stream != null)
                        modules.Add((name, stream, textOff));
                    name = stream = null; textOff = 0;
                    break;
            }
            off += len;
        }

        // Lookups by module name ignore case.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (n, st, to) in modules)
        {
            // A module whose stream is absent or fails to decompress is dropped from the result,
            // and the others are still returned.
            try
            {
                var src = cfb.ReadStream("VBA", st);
                // VBA のソースはプロジェクトのコードページで保存される。
                // 非 ASCII を含む場合は CP932 を優先して読む。
                result[n] = Decode(Decompress(src, to), cp);
            }
            catch { /* モジュールストリーム欠損は無視 */ }
        }
        return result;
    }

    /// <summary>MBCS を正しいコードページで復元する。</summary>
    static string Decode(byte[] bytes, int codepage)
    {
        // Only code page 1252 with a byte of 0x80 or above tries CP932; pure ASCII text stays on
        // the project code page.
        if (codepage == 1252 && bytes.Any(b => b >= 0x80))      // ANSI なのに非 ASCII 混入 → CP932
        {
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                // Exception fallbacks make an invalid CP932 byte sequence throw, so such text
                // drops through to the project code page instead of coming back with replacement
                // characters.
                return Encoding.GetEncoding(932, EncoderFallback.ExceptionFallback,
                                            DecoderFallback.ExceptionFallback).GetString(bytes);
            }
            catch { }   // CP932 として読めなければ元のコードページで読む
        }
        return Enc(codepage).GetString(bytes);
    }

    /// <summary>
    /// Registering the provider makes code pages beyond the built-in ones available; if the number
    /// still cannot be resolved, Latin-1 is used so decoding never throws here.
    /// </summary>
    static Encoding Enc(int codepage)
    {
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(codepage);
        }
        catch { return Encoding.Latin1; }
    }

    /// <summary>MS-OVBA 圧縮コンテナを解凍する(MS-OVBA 2.4.1.3)。</summary>
    public static byte[] Decompress(byte[] src, int start)
    {
        var outp = new List<byte>(src.Length * 3);
        // A container must begin with the signature byte 0x01 at start.
        if (start >= src.Length || src[start] != 0x01)
            throw new InvalidDataException("VBA 圧縮の署名がありません");
        int p = start + 1;
        while (p + 2 <= src.Length)
        {
            ushort header = BitConverter.ToUInt16(src, p);
            // The low 12 bits hold the chunk size minus 3. For example, header 0xB0FF gives size
            // 0xFF+3 = 258 bytes including the header, and its top bit marks the chunk as
            // compressed.
            int size = (header & 0x0FFF) + 3;
            bool compressed = (header & 0x8000) != 0;
            int end = Math.Min(p + size, src.Length);
            p += 2;
            // Copy tokens refer back only within the current chunk, so the position reached in
            // this chunk is measured from dStart.
            int dStart = outp.Count;
            if (!compressed)
            {
                // An uncompressed chunk is copied as raw bytes, up to 4096 of them.
                for (int i = 0; i < 4096 && p < src.Length; i++) outp.Add(src[p++]);
                continue;
            }
            while (p < end)
            {
                byte flag = src[p++];
                for (int bit = 0; bit < 8 && p < end; bit++)
                {
                    // Each flag byte covers the next eight items; a clear bit is a literal byte
                    // and a set bit is a 2-byte copy token.
                    if ((flag & (1 << bit)) == 0) { outp.Add(src[p++]); continue; }
                    if (p + 2 > end) { p = end; break; }
                    ushort token = BitConverter.ToUInt16(src, p); p += 2;
                    int diff = outp.Count - dStart;
                    int bits = 4;
                    while ((1 << bits) < diff) bits++;
                    int lenMask = 0xFFFF >> bits;
                    int len = (token & lenMask) + 3;
                    // With 7 offset bits, token 0x0A05 gives length (0x0A05 & 0x1FF)+3 = 8 and
                    // offset (0x0A05 >> 9)+1 = 6.
                    int offs = (token >> (16 - bits)) + 1;
                    int from = outp.Count - offs;
                    // Bytes are copied one at a time from the growing output, so a copy longer
                    // than its offset repeats the recent pattern.
                    for (int i = 0; i < len; i++) outp.Add(outp[from + i]);
                }
            }
            // The next chunk always starts at the end given by this header, even if the last flag
            // group stopped early.
            p = end;
        }
        return outp.ToArray();
    }

    /// <summary>複合ファイル(CFB)の最小リーダ。</summary>
    sealed class Cfb
    {
        readonly byte[] _d;
        readonly int _sectorSize, _miniSectorSize, _cutoff;
        readonly List<int> _fat = new();
        readonly List<int> _miniFat = new();
        readonly List<Entry> _entries = new();
        readonly byte[] _miniStream;

        public Cfb(byte[] d)
        {
            _d = d;
            // The first 8 bytes must hold the compound file signature.
            if (BitConverter.ToUInt64(d, 0) != 0xE11AB1A1E011CFD0)
                throw new InvalidDataException("複合ファイルではありません");
            // Sector sizes are stored as powers of two, for example shift 9 for 512-byte sectors
            // and 6 for 64-byte mini sectors.
            _sectorSize = 1 << BitConverter.ToUInt16(d, 0x1E);
            _miniSectorSize = 1 << BitConverter.ToUInt16(d, 0x20);
            int dirStart = BitConverter.ToInt32(d, 0x30);
            // Streams smaller than this cutoff live in the mini stream rather than in regular
            // sectors.
            _cutoff = BitConverter.ToInt32(d, 0x38);
            int miniFatStart = BitConverter.ToInt32(d, 0x3C);
            int difStart = BitConverter.ToInt32(d, 0x44);

            // FAT sector の一覧(DIFAT: ヘッダ 109 個 + チェーン)
            var fatSecs = new List<int>();
            for (int i = 0; i < 109; i++)
            {
                int s = BitConverter.ToInt32(d, 0x4C + i * 4);
                // Negative entries are free or end markers and are skipped.
                if (s >= 0) fatSecs.Add(s);
            }
            for (int ds = difStart; ds >= 0 && Off(ds) + _sectorSize <= d.Length; )
            {
                // Each DIFAT sector holds sectorSize/4 − 1 FAT sector numbers, for example 127 for
                // 512 bytes, and its last slot links to the next DIFAT sector.
                int n = _sectorSize / 4 - 1;
                for (int i = 0; i < n; i++)
                {
                    int s = BitConverter.ToInt32(d, Off(ds) + i * 4);
                    if (s >= 0) fatSecs.Add(s);
                }
                ds = BitConverter.ToInt32(d, Off(ds) + n * 4);
            }
            foreach (int s in fatSecs)
                for (int i = 0; i < _sectorSize / 4; i++)
                    _fat.Add(BitConverter.ToInt32(d, Off(s) + i * 4));

            var dir = Chain(dirStart);
            // Directory entries are 128 bytes each. The name length at byte 64 counts the UTF-16
            // terminator, which is why 2 is subtracted.
            for (int o = 0; o + 128 <= dir.Length; o += 128)
            {
                int nameLen = BitConverter.ToUInt16(dir, o + 64);
                string nm = nameLen >= 2 ? Encoding.Unicode.GetString(dir, o, nameLen - 2) : "";
                _entries.Add(new Entry(nm, dir[o + 66],
                    BitConverter.ToInt32(dir, o + 68), BitConverter.ToInt32(dir, o + 72),
                    BitConverter.ToInt32(dir, o + 76), BitConverter.ToInt32(dir, o + 116),
                    BitConverter.ToUInt32(dir, o + 120)));
            }

            // ミニ FAT と、ルートエントリが抱えるミニストリーム
            if (miniFatStart >= 0)
            {
                var mf = Chain(miniFatStart);
                for (int o = 0; o + 4 <= mf.Length; o += 4) _miniFat.Add(BitConverter.ToInt32(mf, o));
            }
            var root = _entries[0];
            // Entry 0 is the root, whose sector chain is the mini stream that holds all small
            // streams.
            _miniStream = root.Start >= 0 ? Chain(root.Start, root.Size) : Array.Empty<byte>();
        }

        /// <summary>
        /// The header takes the first sector-sized block, so sector 0 starts at one sector size,
        /// for example byte 512.
        /// </summary>
        int Off(int sector) => (sector + 1) * _sectorSize;

        byte[] Chain(int start, long size = -1)
        {
            var ms = new MemoryStream();
            int s = start, guard = 0;
            while (s >= 0 && s < _fat.Count + 1 && guard++ < 1_000_000)
            {
                int o = Off(s);
                if (o >= _d.Length) break;
                ms.Write(_d, o, Math.Min(_sectorSize, _d.Length - o));
                if (s >= _fat.Count) break;
                s = _fat[s];
            }
            var b = ms.ToArray();
            // A chain is read in whole sectors, so it is cut to the entry's size when that is
            // smaller.
            return size >= 0 && size < b.Length ? b[..(int)size] : b;
        }

        byte[] MiniChain(int start, long size)
        {
            var ms = new MemoryStream();
            int s = start, guard = 0;
            while (s >= 0 && guard++ < 1_000_000)
            {
                // Mini sector s sits at s × the mini sector size within the mini stream, for
                // example s=3 at byte 192 with 64-byte mini sectors.
                int o = s * _miniSectorSize;
                if (o >= _miniStream.Length) break;
                ms.Write(_miniStream, o, Math.Min(_miniSectorSize, _miniStream.Length - o));
                if (s >= _miniFat.Count) break;
                s = _miniFat[s];
            }
            var b = ms.ToArray();
            return size < b.Length ? b[..(int)size] : b;
        }

        // ストレージ直下のエントリ(赤黒木をなぞる)
        IEnumerable<int> Children(int storage)
        {
            var stack = new Stack<int>();
            // Only the left and right links are followed from the storage's child, so this yields
            // the direct members of the storage and not their contents.
            if (_entries[storage].Child >= 0) stack.Push(_entries[storage].Child);
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                if (i < 0 || i >= _entries.Count) continue;
                yield return i;
                if (_entries[i].Left >= 0) stack.Push(_entries[i].Left);
                if (_entries[i].Right >= 0) stack.Push(_entries[i].Right);
            }
        }

        public byte[] ReadStream(params string[] path)
        {
            int cur = 0;
            foreach (var part in path)
            {
                // Each path part is matched case-insensitively among the children of the previous
                // match, starting from the root at index 0.
                cur = Children(cur).FirstOrDefault(
                    i => string.Equals(_entries[i].Name, part, StringComparison.OrdinalIgnoreCase),
                    -1);
                if (cur < 0) throw new FileNotFoundException(string.Join("/", path));
            }
            var e = _entries[cur];
            // The entry's size against the cutoff decides whether the data is read from mini
            // sectors or regular sectors.
            return e.Size < _cutoff ? MiniChain(e.Start, e.Size) : Chain(e.Start, e.Size);
        }

        sealed record Entry(string Name, int Type, int Left, int Right, int Child, int Start, long Size);
    }
}
