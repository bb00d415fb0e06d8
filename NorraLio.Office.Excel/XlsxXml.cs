/*
 * Reads an .xlsx package as raw XML, keeping markup that a typed model would drop. The constructor
 * opens the zip once and copies the bytes of every .xml, .rels and .vml entry for later lazy
 * parsing by Part. It also parses up front the workbook, each sheet found through the workbook
 * relationships, shared strings, styles, pivot cache definitions and the VBA project bytes. Cell
 * queries start from a per-sheet address index built on first use, and read the cell's s attribute
 * to reach cellXfs and the style tables. Rels and Roots resolve relationship targets relative to a
 * part, so callers can reach tables, drawings, charts, comments and pivots by sheet name.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>
/// xlsxをXMLのまま読む(ClosedXMLが型で捨てる<c>xmlns:xr</c>や<c>mc:Ignorable</c>まで保つ)。
/// </summary>
public sealed class XlsxXml
{
    public static readonly XNamespace M = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    public static readonly XNamespace X14 = "http://schemas.microsoft.com/office/spreadsheetml/2009/9/main";

    public static readonly XNamespace XM = "http://schemas.microsoft.com/office/excel/2006/main";

    /// <summary>
    /// Namespace of r:id attributes on workbook sheet and pivotCache elements.
    /// </summary>
    private static readonly XNamespace R =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// Namespace of the Relationship elements inside .rels parts.
    /// </summary>
    private static readonly XNamespace PR =
        "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// Sheet name to parsed sheet, case-sensitive. These documents come from the constructor's
    /// Load, so they are separate instances from the ones Part returns for the same path.
    /// </summary>
    private readonly Dictionary<string, XDocument> _sheets = new(StringComparer.Ordinal);
    /// <summary>
    /// Outer key is the sheet name. The inner map goes from cell address to its c element and
    /// ignores case.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, XElement>> _cellIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Position in this list is the shared-string index stored in the v of a t="s" cell.
    /// </summary>
    private readonly List<string> _shared = [];
    /// <summary>
    /// Position in this list is the value of a cell's s attribute.
    /// </summary>
    private readonly List<XElement> _xfs = [];
    /// <summary>
    /// Custom formats by numFmtId, consulted before the built-in table in FormatCode.
    /// </summary>
    private readonly Dictionary<int, string> _numFmts = [];
    private readonly List<XDocument> _pivotCaches = [];

    /// <summary>
    /// Raw bytes of xl/vbaProject.bin, or null when the package has none.
    /// </summary>
    private readonly byte[]? _vba;

    /// <summary>
    /// XML・rels・vmlの各partの生バイト列(必要になったときに展開する)。
    /// </summary>
    private readonly Dictionary<string, byte[]> _raw =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>読まれたpartだけ<see cref="XDocument"/>に展開したキャッシュ。</summary>
    private readonly Dictionary<string, XDocument?> _parsed =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>シート名→workbookのrelsから引いたpartパス。</summary>
    private readonly Dictionary<string, string> _sheetPart = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept so that fonts, fills, borders and cellStyles can be looked up at call time.
    /// </summary>
    private XDocument? _styles;

    public XlsxXml(string xlsxPath)
    {
        using ZipArchive zip = ZipFile.OpenRead(xlsxPath);
        foreach (ZipArchiveEntry entry in zip.Entries)
            // thumbnail.jpegやmedia/の画像はバイナリを保持しない。
            if (entry.FullName.EndsWith(".xml") || entry.FullName.EndsWith(".rels")
                || entry.FullName.EndsWith(".vml"))
            {
                using Stream es = entry.Open();
                // The zip is disposed when the constructor ends, so the bytes are copied into
                // memory for Part to parse later.
                MemoryStream ms = new();
                es.CopyTo(ms);
                _raw[entry.FullName] = ms.ToArray();
            }

        // Load returns null only for a missing entry. Malformed XML in the workbook, sheets,
        // sharedStrings, styles or pivot caches throws out of the constructor.
        Workbook = Load(zip, "xl/workbook.xml")
            ?? throw new InvalidDataException("workbook.xml がありません");

        XDocument? workbookRels = Load(zip, "xl/_rels/workbook.xml.rels");
        // Maps relationship Id to raw Target. A missing rels part gives an empty map, so no sheet
        // gets loaded. A duplicate Id makes ToDictionary throw.
        Dictionary<string, string> relTargets = workbookRels?.Root?
            .Elements(PR + "Relationship")
            // TargetはworkbookからのURL相対。"/xl/..."は絶対、それ以外はxl/から。
            .ToDictionary(r => (string)r.Attribute("Id")!, r => (string)r.Attribute("Target")!)
            ?? [];

        // Sheets lacking a name or r:id, or whose r:id is not in the rels, are skipped silently.
        foreach (XElement sheet in Workbook.Root!.Element(M + "sheets")
            ?.Elements(M + "sheet") ?? [])
        {
            string? name = (string?)sheet.Attribute("name");
            string? rId = (string?)sheet.Attribute(R + "id");
            if (name is null || rId is null
                || !relTargets.TryGetValue(rId, out string? target))
                continue;
            // For example, "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml", and
            // "/xl/worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml". Unlike Rels, no ".."
            // segments are resolved here.
            string part = target.StartsWith("/") ? target.TrimStart('/') : $"xl/{target}";
            XDocument? doc = Load(zip, part);
            if (doc is not null)
            {
                // A sheet whose part is absent from the zip is left out of both maps, so Sheet and
                // SheetPartPath return null for it.
                _sheets[name] = doc;
                _sheetPart[name] = part;
            }
        }

        XDocument? ss = Load(zip, "xl/sharedStrings.xml");
        if (ss is not null)
            foreach (XElement si in ss.Root!.Elements(M + "si"))
                // リッチテキストのランはConcatで一つの文字列にまとめる。
                // phoneticランは読み仮名で、値の文字列には含めない(ClosedXMLもしかり)。
                _shared.Add(string.Concat(si.Descendants(M + "t")
                    .Where(t => t.Parent?.Name != M + "rPh")
                    .Select(t => t.Value)));

        XDocument? styles = Load(zip, "xl/styles.xml");
        _styles = styles;
        if (styles is not null)
        {
            foreach (XElement f in styles.Root!.Element(M + "numFmts")
                ?.Elements(M + "numFmt") ?? [])
                _numFmts[(int)f.Attribute("numFmtId")!] =
                    (string)f.Attribute("formatCode")!;
            _xfs.AddRange(styles.Root.Element(M + "cellXfs")?.Elements(M + "xf")
                ?? Enumerable.Empty<XElement>());
            // Dxfs is assigned on both branches because a get-only auto-property must be set in
            // the constructor.
            Dxfs = styles.Root.Element(M + "dxfs")?.Elements(M + "dxf").ToList()
                ?? [];
        }
        else
        {
            Dxfs = [];
        }

        // ピボットキャッシュ定義は全件をここで読む。
        foreach (ZipArchiveEntry e in zip.Entries.Where(e =>
            e.FullName.StartsWith("xl/pivotCache/pivotCacheDefinition")
            && e.FullName.EndsWith(".xml")))
        {
            XDocument? doc = Load(zip, e.FullName);
            if (doc is not null) _pivotCaches.Add(doc);
        }
        ZipArchiveEntry? vba = zip.GetEntry("xl/vbaProject.bin");
        if (vba is not null)
        {
            using Stream s = vba.Open();
            MemoryStream ms = new();
            s.CopyTo(ms);
            _vba = ms.ToArray();
        }
    }

    public XDocument Workbook { get; }

    /// <summary>差分書式テーブル(条件付き書式・表スタイルがdxfIdで参照する)。</summary>
    public IReadOnlyList<XElement> Dxfs { get; }

    public IReadOnlyList<XDocument> PivotCaches() => _pivotCaches;

    /// <summary>ピボットテーブルが参照するキャッシュ定義を、workbookのrelsからたどって返す。</summary>
    public XDocument? CacheForPivot(XElement pivot)
    {
        // The pivot table's cacheId is matched against workbook pivotCache elements. That
        // element's r:id is then looked up in the workbook rels, whose Type has already been cut
        // to its last segment. When nothing matches, FirstOrDefault yields the default tuple,
        // whose Target is null, so the method returns null.
        string? id = (string?)pivot.Attribute("cacheId");
        XElement? cache = Workbook.Descendants(M + "pivotCache")
            .FirstOrDefault(c => (string?)c.Attribute("cacheId") == id);
        string? rid = (string?)cache?.Attribute(R + "id");
        string? target = Rels("xl/workbook.xml").FirstOrDefault(
            r => r.Id == rid && r.Type == "pivotCacheDefinition" && !r.External).Target;
        return target is null ? null : Part(target);
    }

    /// <summary>
    /// 指定pathのpartをXDocumentにして返す。初めて使われたpartでだけ<see cref="XDocument.Load(Stream)"/>が走り、
    /// 結果(読めなければ<c>null</c>)はキャッシュする。
    /// </summary>
    public XDocument? Part(string path)
    {
        // Null results are cached too, so a missing or unparsable part is not retried on later
        // calls.
        if (_parsed.TryGetValue(path, out XDocument? done)) return done;
        XDocument? doc = null;
        // Any parse exception is swallowed and the part is treated as absent.
        if (_raw.TryGetValue(path, out byte[]? bytes))
            try { doc = XDocument.Load(new MemoryStream(bytes)); }
            catch { doc = null; } // 壊れたXMLはないものとして扱う
        _parsed[path] = doc;
        return doc;
    }

    /// <summary>指定partのrelsを、partからの相対解決済みで返す。外部URIも含める。</summary>
    public List<(string Type, string Target, string Id, bool External)> Rels(string partPath)
    {
        // GetDirectoryName can return backslashes on Windows, so they are turned back into zip
        // separators. "xl/worksheets/sheet1.xml" maps to "xl/worksheets/_rels/sheet1.xml.rels",
        // and a top-level "a.xml" maps to "_rels/a.xml.rels".
        string dir = Path.GetDirectoryName(partPath)!.Replace('\\', '/');
        string relsPath = (dir.Length > 0 ? dir + "/" : "") + "_rels/"
            + Path.GetFileName(partPath) + ".rels";
        List<(string, string, string, bool)> result = [];
        XDocument? rels = Part(relsPath);
        if (rels is null) return result;
        foreach (XElement r in rels.Root!.Elements(PR + "Relationship"))
        {
            // Only the last URI segment of the Type is kept, so ".../relationships/drawing"
            // becomes "drawing". Roots and CacheForPivot compare against these short names.
            string type = ((string?)r.Attribute("Type") ?? "").Split('/').Last();
            string target = (string?)r.Attribute("Target") ?? "";
            bool ext = (string?)r.Attribute("TargetMode") == "External";
            // TargetはpartディレクトリからのURL相対。"/xl/..."は絶対。
            if (!ext) target = target.StartsWith("/") ? target.TrimStart('/')
                : Normalize(dir + "/" + target);
            // External targets stay verbatim. Internal ones become zip paths, e.g. dir
            // "xl/worksheets" with "../drawings/drawing1.xml" yields "xl/drawings/drawing1.xml".
            result.Add((type, target, (string?)r.Attribute("Id") ?? "", ext));
        }
        return result;
    }

    /// <summary>
    /// A ".." segment drops the previous segment and is ignored when nothing is left to drop. "."
    /// and empty segments are dropped, so "a//./b" gives "a/b" and a leading slash is lost.
    /// </summary>
    private static string Normalize(string p)
    {
        List<string> parts = [];
        foreach (string s in p.Split('/'))
        {
            if (s == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (s != "." && s.Length > 0) parts.Add(s);
        }
        return string.Join("/", parts);
    }

    /// <summary>シート名に対するpartパス(該当するシートがなければ<c>null</c>)。</summary>
    public string? SheetPartPath(string sheet) => _sheetPart.TryGetValue(sheet, out string? p) ? p : null;

    /// <summary>
    /// <c>spec</c>("workbook" / "core" / "app" / "styles" / "all:接頭辞" / "種類:シート名")に対応するpartのルート要素を返す。
    /// シートが見つからないときは空を返す。
    /// </summary>
    public List<XElement> Roots(string spec)
    {
        List<XElement> list = [];
        // Only the first colon splits kind from argument, so a sheet name containing ':' stays
        // whole in arg.
        int i = spec.IndexOf(':');
        string kind = i < 0 ? spec : spec[..i];
        string arg = i < 0 ? "" : spec[(i + 1)..];
        // Parts that are absent or fail to parse are skipped rather than added as null.
        void AddPart(string path) { if (Part(path)?.Root is { } r) list.Add(r); }
        switch (kind)
        {
            case "workbook": AddPart("xl/workbook.xml"); break;
            case "core": AddPart("docProps/core.xml"); break;
            case "app": AddPart("docProps/app.xml"); break;
            case "styles": AddPart("xl/styles.xml"); break;
            // The prefix test ignores case and may select .rels and .vml parts as well. The order
            // comes from the default string comparer.
            case "all":
                foreach (string k in _raw.Keys
                    .Where(k => k.StartsWith(arg, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(k => k))
                    AddPart(k);
                break;
            // Any other kind is resolved against a sheet. An unknown sheet returns an empty list.
            default:
                string? sheetPath = SheetPartPath(arg);
                if (sheetPath is null) break;
                if (kind == "sheet") { AddPart(sheetPath); break; }
                List<(string Type, string Target, string Id, bool External)> rs = Rels(sheetPath);
                // Unlisted kinds are used verbatim as the relationship type, so
                // "vmlDrawing:Sheet1" would return that sheet's vmlDrawing parts.
                string want = kind switch
                {
                    "tables" => "table",
                    "charts" or "drawing" or "chartset" => "drawing",
                    "comments" => "comments",
                    "threaded" => "threadedComment",
                    "pivots" => "pivotTable",
                    _ => kind,
                };
                // "drawing", "charts" and "chartset" all start from the sheet's drawing
                // relationships. "drawing" returns the drawing roots themselves, while the other
                // two follow each drawing's own rels to chart and chartEx parts.
                foreach ((string Type, string Target, string Id, bool External) x
                    in rs.Where(r => !r.External && r.Type == want))
                    if (kind == "charts")
                        foreach ((string Type, string Target, string Id, bool External) c
                            in Rels(x.Target).Where(c => !c.External
                                && (c.Type == "chart" || c.Type == "chartEx")))
                            AddPart(c.Target);
                    else if (kind == "chartset")
                        // chartsetはグラフ本体とそのスタイル・色スタイルを一つに束ねる。
                        foreach ((string Type, string Target, string Id, bool External) c
                            in Rels(x.Target).Where(c => !c.External
                                && (c.Type == "chart" || c.Type == "chartEx")))
                        {
                            XElement? ch = Part(c.Target)?.Root;
                            if (ch is null) continue;
                            // Holds deep copies of the chart root and its style parts, so edits to
                            // the chartset element do not touch the documents cached by Part.
                            XElement set = new("chartset", new XElement(ch));
                            foreach ((string Type, string Target, string Id, bool External) st
                                in Rels(c.Target).Where(st => !st.External
                                    && (st.Type == "chartStyle" || st.Type == "chartColorStyle")))
                            {
                                XElement? stRoot = Part(st.Target)?.Root;
                                if (stRoot is not null)
                                    set.Add(new XElement(stRoot));
                            }
                            list.Add(set);
                        }
                    else
                        AddPart(x.Target);
                break;
        }
        return list;
    }

    /// <summary>
    /// 指定セルのxfと、それが参照するフォント・塗りつぶしを返す。
    /// </summary>
    public (XElement? Xf, XElement? Font, XElement? Fill) Style(string sheet, string addr)
    {
        // A missing cell or a missing s attribute falls back to xf 0. An s past the end of
        // cellXfs, or no styles part at all, yields three nulls.
        int s = (int?)Cell(sheet, addr)?.Attribute("s") ?? 0;
        if (_styles is null || s >= _xfs.Count) return (null, null, null);
        XElement xf = _xfs[s];
        // The font and fill lists are rebuilt from the styles document on every call.
        List<XElement> fonts = _styles.Root!.Element(M + "fonts")
            ?.Elements(M + "font").ToList() ?? [];
        List<XElement> fills = _styles.Root!.Element(M + "fills")
            ?.Elements(M + "fill").ToList() ?? [];
        // A fontId or fillId beyond its list gives null for that member instead of throwing.
        int fontId = (int?)xf.Attribute("fontId") ?? 0;
        int fillId = (int?)xf.Attribute("fillId") ?? 0;
        return (xf, fontId < fonts.Count ? fonts[fontId] : null,
            fillId < fills.Count ? fills[fillId] : null);
    }

    public XElement? Border(string sheet, string addr)
    {
        XElement? xf = Style(sheet, addr).Xf;
        // Same lookup pattern as Style: borderId defaults to 0, and an out-of-range id or missing
        // borders element gives null.
        return xf is null || _styles is null ? null
            : _styles.Root!.Element(M + "borders")?.Elements(M + "border").ToList() is { } borders
              && ((int?)xf.Attribute("borderId") ?? 0) is var id && id < borders.Count
                ? borders[id] : null;
    }

    /// <summary>
    /// セルのスタイル名(<c>cellStyles</c>のxfIdから引く)。
    /// </summary>
    public string? CellStyleName(string sheet, string addr)
    {
        XElement? xf = Style(sheet, addr).Xf;
        if (xf is null || _styles is null) return null;
        // This xfId points into cellStyleXfs. The name of the first cellStyle with that xfId is
        // returned, or null if none has it.
        int xfId = (int?)xf.Attribute("xfId") ?? 0;
        return _styles.Root!.Element(M + "cellStyles")?.Elements(M + "cellStyle")
            .FirstOrDefault(x => (int?)x.Attribute("xfId") == xfId)?.Attribute("name")
            is { } n ? (string)n : null;
    }

    /// <summary>
    /// Returns an empty dictionary when the package has no VBA project.
    /// </summary>
    public Dictionary<string, string> VbaModules() =>
        _vba is { } bin ? VbaProject.ReadModules(bin) : [];

    public XElement? Sheet(string name) => _sheets.TryGetValue(name, out XDocument? d) ? d.Root : null;

    /// <summary>
    /// シート内のセルをアドレス→要素の辞書に索引化して引く(索引はシートごとに初回だけ作る)。
    /// </summary>
    public XElement? Cell(string sheet, string addr)
    {
        // The index is built once per sheet name and never rebuilt. An unknown sheet caches an
        // empty index, and a duplicated r keeps the last cell.
        if (!_cellIndex.TryGetValue(sheet, out Dictionary<string, XElement>? idx))
        {
            idx = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
            if (Sheet(sheet) is { } s)
                foreach (XElement c in s.Descendants(M + "c"))
                {
                    string? r = (string?)c.Attribute("r");
                    if (r is not null) idx[r] = c;
                }
            _cellIndex[sheet] = idx;
        }
        // Dollar signs are stripped and case is ignored, so "$b$2" finds the cell stored as "B2".
        return idx.TryGetValue(addr.Replace("$", ""), out XElement? cell) ? cell : null;
    }

    public string? Value(string sheet, string addr)
    {
        XElement? c = Cell(sheet, addr);
        if (c is null) return null;
        string? t = (string?)c.Attribute("t");
        // Inline strings join every t descendant. Unlike shared strings, no phonetic runs are
        // filtered out here.
        if (t == "inlineStr")
            return string.Concat(c.Descendants(M + "t").Select(x => x.Value));
        string? v = c.Element(M + "v")?.Value;
        // For t="s", v is an index into the shared-string list. Any other type returns the raw v
        // text, such as "1" for a true boolean.
        return v is null ? null : t == "s" ? _shared[int.Parse(v, CultureInfo.InvariantCulture)] : v;
    }

    /// <summary>セルの式を返す。共有式の従属セルはマスターの式を相対参照のずれだけ書き換えて返す。</summary>
    public string? Formula(string sheet, string addr)
    {
        XElement? f = Cell(sheet, addr)?.Element(M + "f");
        if (f is null) return null;
        // A non-shared formula, or the master of a shared group, returns its own text. A
        // non-shared empty f returns "".
        if (f.Value.Length > 0 || (string?)f.Attribute("t") != "shared") return f.Value;
        // 共有式の従属セルは式本体を持たないので、同じsiで本体を持つマスターの式を探す。
        string? si = (string?)f.Attribute("si");
        // The master is the first shared f in the sheet with the same si and non-empty text.
        XElement? master = Sheet(sheet)?.Descendants(M + "f")
            .FirstOrDefault(x => (string?)x.Attribute("t") == "shared"
                && (string?)x.Attribute("si") == si && x.Value.Length > 0);
        // A shared dependent with no master in the sheet gets an empty string, not null.
        if (master is null) return "";
        CellRect from = CellRect.Parse((string?)master.Parent!.Attribute("r"))!;
        CellRect cur = CellRect.Parse(addr)!;
        // The formula is shifted by the difference between the dependent's address and the
        // master's address.
        return TranslateFormula(master.Value, cur.C1 - from.C1, cur.R1 - from.R1);
    }

    /// <summary>
    /// オートフィルの参照書き換え(相対参照はずらし、<c>$</c>は固定)。A1参照だけを書き換え、
    /// 文字列リテラル・引用符付きシート名・構造化参照と、直後に<c>(</c>が続く並び(関数名)は触らない。
    /// ずれが行・列の範囲外なら<c>#REF!</c>。
    /// </summary>
    internal static string TranslateFormula(string formula, int columns, int rows) =>
        System.Text.RegularExpressions.Regex.Replace(formula,
            "\"(?:[^\"]|\"\")*\"|'(?:[^']|'')*'|\\[[^\\]]*\\]"
            + @"|(?<![A-Za-z0-9_\p{L}])(?<ca>\$?)(?<col>[A-Z]{1,3})(?<ra>\$?)(?<row>[1-9][0-9]*)(?![A-Za-z0-9_(])",
            m =>
            {
                // Matches from the quoted-string, quoted-sheet-name and bracket alternatives have
                // no col group and are returned unchanged. In SUM(A1)&"B2"&'X'!C3, only A1 and C3
                // are rewritten; "SUM" never matches because letters must be followed by digits,
                // and LOG10( is rejected by the lookahead.
                if (!m.Groups["col"].Success) return m.Value; // リテラル/シート名/構造化参照
                CellRect p = CellRect.Parse(m.Groups["col"].Value + m.Groups["row"].Value)!;
                // A "$" before the column or row pins that part. The offset is applied only to
                // unpinned parts, and lowercase references are never matched.
                int c = p.C1 + (m.Groups["ca"].Value == "$" ? 0 : columns);
                int r = p.R1 + (m.Groups["ra"].Value == "$" ? 0 : rows);
                // 上限はExcelの列・行の最大(XFD=16384, 1048576)。
                return c is < 1 or > CellRect.MaxCol || r is < 1 or > CellRect.MaxRow ? "#REF!"
                    : m.Groups["ca"].Value + CellRect.ColName(c) + m.Groups["ra"].Value + r;
            });

    /// <summary>
    /// セルの表示形式コード(<c>xf/@numFmtId</c>→組み込み表または<c>numFmt</c>)。
    /// </summary>
    public string FormatCode(string sheet, string addr)
    {
        // With no styles part, cellXfs is empty, so every cell reports "General".
        int s = (int?)Cell(sheet, addr)?.Attribute("s") ?? 0;
        if (s >= _xfs.Count) return "General";
        int id = (int?)_xfs[s].Attribute("numFmtId") ?? 0;
        // Custom numFmt entries win, even when they reuse an id from the built-in table below.
        if (_numFmts.TryGetValue(id, out string? code)) return code; // ビルトインidで書かれたカスタム書式
        // The built-in codes use yen currency and Japanese date forms. Any other id returns a
        // label built from the id rather than a usable format code.
        return id switch
        {
            0 => "General",
            1 => "0",
            2 => "0.00",
            3 => "#,##0",
            4 => "#,##0.00",
            5 => "\"¥\"#,##0;\"¥\"\\-#,##0",
            6 => "\"¥\"#,##0;[Red]\"¥\"\\-#,##0",
            7 => "\"¥\"#,##0.00;\"¥\"\\-#,##0.00",
            8 => "\"¥\"#,##0.00;[Red]\"¥\"\\-#,##0.00",
            9 => "0%",
            10 => "0.00%",
            14 => "yyyy/m/d",
            31 => "yyyy\"年\"m\"月\"d\"日\"",
            49 => "@",
            55 => "yyyy\"年\"m\"月\"",
            56 => "m\"月\"d\"日\"",
            _ => $"組み込み{id}"
        };
    }

    /// <summary>
    /// 指定行のアウトラインレベル(未指定なら0)。
    /// </summary>
    public int RowLevel(string sheet, int row) =>
        (int?)Sheet(sheet)?.Element(M + "sheetData")?
            .Elements(M + "row").FirstOrDefault(x => (int?)x.Attribute("r") == row)
            ?.Attribute("outlineLevel") ?? 0;

    public int ColumnLevel(string sheet, int col)
    {
        // The first col range with min ≤ col ≤ max, both inclusive, decides the level. A column
        // outside every range, or one without outlineLevel, gives 0.
        foreach (XElement c in Sheet(sheet)?.Element(M + "cols")?.Elements(M + "col") ?? [])
            if ((int)c.Attribute("min")! <= col && col <= (int)c.Attribute("max")!)
                return (int?)c.Attribute("outlineLevel") ?? 0;
        return 0;
    }

    /// <summary><c>sheetData</c>にある<c>row</c>の行番号を列挙する。</summary>
    public IEnumerable<int> UsedRows(string sheet) =>
        Sheet(sheet)?.Element(M + "sheetData")?.Elements(M + "row").Select(r => (int)r.Attribute("r")!)
        ?? [];

    /// <summary>
    /// Unlike Part, this returns null only for a missing entry and lets XML parse errors propagate.
    /// </summary>
    private static XDocument? Load(ZipArchive zip, string entry)
    {
        if (zip.GetEntry(entry) is not { } e) return null;
        using Stream s = e.Open();
        return XDocument.Load(s);
    }
}
