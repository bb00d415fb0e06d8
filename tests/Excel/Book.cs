/*
 * Test helpers that write small Excel workbooks as real zip files so checks can grade them. The
 * records F, Error and Styled describe cell values, and Data turns address/value pairs into
 * sheetData XML. Book collects sheets, an optional styles body and an optional VBA part; Save
 * writes the zip to the temp folder, and Context reads it back into an ExcelGradeContext.
 * PasswordAttributes and VbaProject produce protection hash attributes and a vbaProject.bin, which
 * sheet bodies and Vba embed.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using NorraLio.Office.Excel;

namespace NorraLio.Tests.Excel;

/// <summary>A formula with its cached value; an Error value is cached with t="e".</summary>
internal sealed record F(string Formula, object Cached);
/// <summary>
/// Its Code is written as the cell's cached value, and Type marks the cell t="e".
/// </summary>
internal sealed record Error(string Code);
/// <summary>A value in a cell with style index S.</summary>
internal sealed record Styled(object Value, int S);

/// <summary>A small workbook written as a zip of XML parts.</summary>
internal sealed class Book
{
    const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Sheet order fixes each sheet's sheetId, rId and worksheet file number, all counted from 1.
    /// </summary>
    readonly List<(string Name, string Body)> _sheets = [];
    /// <summary>
    /// A null styles body or VBA project leaves that part out of the zip.
    /// </summary>
    string? _styles;
    byte[]? _vba;

    /// <summary>A sheet; body is the inside of &lt;worksheet&gt;.</summary>
    public Book Sheet(string name, string body) { _sheets.Add((name, body)); return this; }
    public Book Styles(string body) { _styles = body; return this; }
    public Book Vba(byte[] vbaProject) { _vba = vbaProject; return this; }

    public string Save()
    {
        // A fresh GUID per call keeps parallel tests from sharing one file. Save itself never
        // deletes the file; Context does so after reading it.
        var path = Path.Combine(Path.GetTempPath(), $"norralio-{Guid.NewGuid():N}.xlsx");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Put(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
        // The sheet list and the relationships are built from the same index i, so sheet i+1
        // points through rId{i+1} at worksheets/sheet{i+1}.xml.
        Put("xl/workbook.xml", $"<workbook xmlns=\"{Main}\" xmlns:r=\"{Rel}\"><sheets>"
            + string.Concat(_sheets.Select((s, i) => $"<sheet name=\"{s.Name}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>")) + "</sheets></workbook>");
        Put("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + string.Concat(_sheets.Select((s, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"{Rel}/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>")) + "</Relationships>");
        for (int i = 0; i < _sheets.Count; i++) Put($"xl/worksheets/sheet{i + 1}.xml", $"<worksheet xmlns=\"{Main}\">{_sheets[i].Body}</worksheet>");
        if (_styles != null) Put("xl/styles.xml", $"<styleSheet xmlns=\"{Main}\">{_styles}</styleSheet>");
        if (_vba != null) using (var s = zip.CreateEntry("xl/vbaProject.bin").Open()) s.Write(_vba);
        return path;
    }

    /// <summary>Reads the saved workbook the way the host grades it without Excel.</summary>
    public ExcelGradeContext Context()
    {
        var path = Save();
        // finally removes the temporary file whether reading succeeds or throws.
        try { return new(new XlsxXml(path)); }
        finally { File.Delete(path); }
    }

    /// <summary>sheetData from address/value pairs: a number, a string (inline), F, Error or Styled.</summary>
    public static string Data(params object[] pairs)
    {
        var rows = new SortedDictionary<int, StringBuilder>();
        for (int i = 0; i < pairs.Length; i += 2)
        {
            var addr = (string)pairs[i];
            // The row number is the digits of the address, so B12 lands in row 12.
            // SortedDictionary emits rows in ascending order, cells keep the order of the pairs,
            // and no style index is written unless the value is Styled.
            int row = int.Parse(new string(addr.Where(char.IsDigit).ToArray()));
            if (!rows.TryGetValue(row, out var sb)) rows[row] = sb = new StringBuilder();
            sb.Append(Cell(addr, pairs[i + 1], 0));
        }
        return "<sheetData>" + string.Concat(rows.Select(r => $"<row r=\"{r.Key}\">{r.Value}</row>")) + "</sheetData>";
    }

    /// <summary>
    /// Styled unwraps to its value with its style index. An F writes the formula and its cached
    /// value, a plain string becomes an inline string, and anything else is written as a value
    /// whose type attribute Type derives.
    /// </summary>
    static string Cell(string addr, object value, int s) => value switch
    {
        Styled st => Cell(addr, st.Value, st.S),
        F f => $"<c r=\"{addr}\"{S(s)}{Type(f.Cached)}><f>{f.Formula}</f>{V(f.Cached)}</c>",
        string t => $"<c r=\"{addr}\"{S(s)} t=\"inlineStr\"><is><t>{t}</t></is></c>",
        _ => $"<c r=\"{addr}\"{S(s)}{Type(value)}>{V(value)}</c>",
    };
    static string S(int s) => s == 0 ? "" : $" s=\"{s}\"";
    /// <summary>
    /// A string reaching Type is a formula's cached text result, so it gets t="str"; numbers carry
    /// no type attribute.
    /// </summary>
    static string Type(object v) => v switch { Error => " t=\"e\"", string => " t=\"str\"", _ => "" };
    /// <summary>
    /// Invariant culture keeps a decimal point, and a small double comes out in exponent form, for
    /// example 0.00001 as 1E-05.
    /// </summary>
    static string V(object v) => $"<v>{(v is Error e ? e.Code : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))}</v>";

    /// <summary>The hash attributes Excel writes for a protection password (SHA-512).</summary>
    public static string PasswordAttributes(string password, int spinCount = 100)
    {
        // A fixed salt makes the attributes identical on every call for the same password.
        var salt = Encoding.ASCII.GetBytes("0123456789abcdef");
        // The first hash covers the salt followed by the password in UTF-16LE. Each of the
        // spinCount rounds then hashes the previous hash followed by the round number i as four
        // bytes from BitConverter, so the default 100 means 101 SHA-512 calls.
        var hash = SHA512.HashData([.. salt, .. Encoding.Unicode.GetBytes(password)]);
        for (int i = 0; i < spinCount; i++) hash = SHA512.HashData([.. hash, .. BitConverter.GetBytes(i)]);
        return $"algorithmName=\"SHA-512\" hashValue=\"{Convert.ToBase64String(hash)}\" saltValue=\"{Convert.ToBase64String(salt)}\" spinCount=\"{spinCount}\"";
    }

    /// <summary>
    /// A vbaProject.bin (MS-CFB with 512-byte sectors, small streams in the mini stream) holding
    /// one module, listed in the dir stream; the streams are MS-OVBA containers of literal tokens.
    /// </summary>
    public static byte[] VbaProject(string module, string code)
    {
        var modules = new[] { (Name: module, Code: code) };
        // The dir stream is a run of records, each a two-byte id, a four-byte length and the data,
        // as Record appends them.
        var dir = new List<byte>();
        void Record(int id, byte[] data) { dir.AddRange(BitConverter.GetBytes((ushort)id)); dir.AddRange(BitConverter.GetBytes(data.Length)); dir.AddRange(data); }
        Record(0x0003, BitConverter.GetBytes((ushort)1252));
        foreach (var m in modules)
        {
            Record(0x0019, Encoding.ASCII.GetBytes(m.Name));
            Record(0x001A, Encoding.ASCII.GetBytes(m.Name));
            Record(0x0031, BitConverter.GetBytes(0));
            Record(0x002B, []);
        }
        // The dir stream comes first, followed by one stream per module named after it; each is
        // packed by Compress.
        var streams = new List<(string Name, byte[] Data)> { ("dir", Compress([.. dir])) };
        streams.AddRange(modules.Select(m => (m.Name, Compress(Encoding.ASCII.GetBytes(m.Code)))));

        // Sector 0 FAT, 1 directory, 2 mini FAT, 3.. the mini stream.
        var mini = new List<byte>();
        var miniFat = new List<int>();
        var starts = new List<int>();
        foreach (var (_, data) in streams)
        {
            // Each stream takes whole 64-byte mini sectors, chained in the mini FAT to the next
            // index, with -2 ending the chain. A 100-byte first stream takes two sectors, entries
            // 0 and 1 holding 1 and -2, and is padded with 28 zero bytes.
            int n = (data.Length + 63) / 64;
            starts.Add(miniFat.Count);
            for (int i = 0; i < n; i++) miniFat.Add(i == n - 1 ? -2 : miniFat.Count + 1);
            mini.AddRange(data); mini.AddRange(new byte[n * 64 - data.Length]);
        }
        // The mini stream occupies whole 512-byte sectors from sector 3. These are chained in the
        // FAT after the entries for the FAT, directory and mini FAT sectors, and each of those
        // three is its own one-sector entry.
        int miniSectors = (mini.Count + 511) / 512;
        var fat = new List<int> { -3, -2, -2 };
        for (int i = 0; i < miniSectors; i++) fat.Add(i == miniSectors - 1 ? -2 : fat.Count + 1);

        // Sector k starts at byte 512 * (k + 1) because the header fills the first 512 bytes. This
        // puts the FAT at 512, the directory at 1024, the mini FAT at 1536 and the mini stream at
        // 2048.
        var file = new byte[512 * (4 + miniSectors)]; // the header, then sectors 0..
        void Int(int at, int v) => BitConverter.GetBytes(v).CopyTo(file, at);
        void Short(int at, int v) => BitConverter.GetBytes((ushort)v).CopyTo(file, at);
        BitConverter.GetBytes(0xE11AB1A1E011CFD0).CopyTo(file, 0);
        Short(0x18, 0x3E); Short(0x1A, 3); Short(0x1C, 0xFFFE); Short(0x1E, 9); Short(0x20, 6);
        Int(0x2C, 1); Int(0x30, 1); Int(0x38, 4096); Int(0x3C, 2); Int(0x40, 1); Int(0x44, -2);
        // Only the first header slot names a FAT sector, sector 0; the rest are -1.
        for (int i = 0; i < 109; i++) Int(0x4C + i * 4, i == 0 ? 0 : -1);
        // One FAT sector and one mini FAT sector of 128 four-byte entries each; unused entries are
        // -1.
        for (int i = 0; i < 128; i++) Int(512 + i * 4, i < fat.Count ? fat[i] : -1);
        for (int i = 0; i < 128; i++) Int(512 * 3 + i * 4, i < miniFat.Count ? miniFat[i] : -1);
        mini.CopyTo(file, 512 * 4);

        // Entries: 0 root, 1 the VBA storage, 2.. the streams chained as right siblings.
        void Entry(int i, string name, int type, int right, int child, int start, int size)
        {
            // Each directory entry is 128 bytes, so the single directory sector holds four: root,
            // VBA, dir and the one module.
            int at = 512 * 2 + i * 128;
            Encoding.Unicode.GetBytes(name).CopyTo(file, at);
            // The name length counts the UTF-16 terminator, so Root Entry, ten characters, records
            // 22.
            Short(at + 64, (name.Length + 1) * 2); file[at + 66] = (byte)type;
            Int(at + 68, -1); Int(at + 72, right); Int(at + 76, child); Int(at + 116, start); Int(at + 120, size);
        }
        // The root's start sector 3 and size mini.Count locate the mini stream, while each stream
        // entry gives its start as a mini FAT index.
        Entry(0, "Root Entry", 5, -1, 1, 3, mini.Count);
        Entry(1, "VBA", 1, -1, 2, 0, 0);
        for (int i = 0; i < streams.Count; i++)
            Entry(2 + i, streams[i].Name, 2, i + 1 < streams.Count ? 3 + i : -1, -1, starts[i], streams[i].Data.Length);
        return file;
    }

    /// <summary>One compressed chunk of literal tokens (flag byte 0 before every eight bytes).</summary>
    static byte[] Compress(byte[] raw)
    {
        var chunk = new List<byte>();
        // Every group of up to eight bytes is preceded by a zero flag byte, marking all eight as
        // literals.
        for (int i = 0; i < raw.Length; i += 8) { chunk.Add(0); chunk.AddRange(raw.Skip(i).Take(8)); }
        // The low bits hold the chunk's length, including the two header bytes, minus three. For
        // example, 20 input bytes give a 23-byte chunk and a length field of 22.
        int header = 0xB000 | (chunk.Count + 2 - 3);
        return [1, (byte)header, (byte)(header >> 8), .. chunk];
    }
}
