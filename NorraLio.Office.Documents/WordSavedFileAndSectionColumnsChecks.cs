/*
 * Checks files the learner saves to the desktop and checks the column layout of one section of the
 * graded document. The saved-file check and the PDF check both compare the desktop file against a
 * value stored in ctx.InitialSettings under Key(filename), so a same-named file that was already
 * there cannot pass. Both throw when that stored value is absent. The section-columns check splits
 * the body at each section break and requires the named range to form one section with the
 * expected column count, separator, widths and spacing, while no other section has more than one
 * column.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

sealed class WordSavedFileCheck : ICheck<WordGradeContext>
{
    internal static string Key(string filename) => "$savedFile:" + filename;
    /// <summary>
    /// Only a bare file name is accepted. A name with a directory part, such as "sub\a.pdf" whose
    /// GetFileName is "a.pdf", throws, so the path always lands directly in the desktop folder.
    /// </summary>
    internal static string PathFor(string filename) => Path.GetFileName(filename) != filename
        ? throw new InvalidDataException("保存先のファイル名が不正です。") : Path.Combine(AppPaths.Desktop, filename);
    internal static byte[] ReadShared(string file)
    {
        // Sharing ReadWrite and Delete lets the read succeed while another process still has the
        // file open.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
    /// <summary>
    /// Returns the hex SHA-256 of the whole file, or an empty string when the file does not exist;
    /// this is the form compared with the stored start value.
    /// </summary>
    internal static string Fingerprint(string file) => File.Exists(file) ? Convert.ToHexString(SHA256.HashData(ReadShared(file))) : "";
    public CheckResult Run(WordGradeContext ctx, System.Text.Json.JsonElement d, string label)
    {
        string name = d.Str("filename"); var path = PathFor(name);
        if (!File.Exists(path)) return new(false, label, "指定された名前でデスクトップに保存してください。");
        // A missing start value is treated as a setup error and thrown, not reported as a failed
        // check.
        if (!ctx.InitialSettings.TryGetValue(Key(name), out var initial)) throw new InvalidOperationException("開始時の保存先の状態がありません。");
        var saved = ReadShared(path);
        // An identical hash means the file is byte-for-byte the one present at start, so nothing
        // new was saved.
        if (Convert.ToHexString(SHA256.HashData(saved)) == initial.GetString())
            return new(false, label, "開始前からある同名ファイルではなく、今回の解答を保存してください。");
        // An unencrypted file leaves plain null, as does a null result from Decrypt, and both
        // cases end in the password message.
        var plain = EncryptedOfficeFile.IsEncrypted(saved) ? EncryptedOfficeFile.Decrypt(saved, d.Str("password")) : null;
        if (plain is null) return new(false, label, "指定の読み取りパスワードを設定して保存してください。書き込みパスワードとは異なります。");
        var document = OfficePackage.Open(plain); var originalFile = OfficePackage.Open(ctx.Project.FilePath);
        XNamespace W = OfficePackage.W;
        // Every w:t of the saved document is joined with no separators into one string, so
        // paragraph boundaries do not matter when searching it.
        string result = string.Concat(document.Part("word/document.xml")!.Descendants(W + "t").Select(t => t.Value));
        // Each non-empty top-level body paragraph of the source must appear in that string;
        // paragraphs inside tables are not visited. For example, source paragraphs "A" and "B"
        // pass against saved text "xAyB".
        foreach (var p in originalFile.Part("word/document.xml")!.Descendants(W + "body").Elements(W + "p"))
        {
            string text = string.Concat(p.Descendants(W + "t").Select(t => t.Value));
            if (text.Length > 0 && !result.Contains(text, StringComparison.Ordinal))
                return new(false, label, "今回の文書の本文を保って保存してください。別の文書を保存しないでください。");
        }
        return new(true, label, null);
    }
}

sealed class WordSavedPdfCheck : ICheck<WordGradeContext>
{
    internal const string Type = "word.savedPdf";
    public CheckResult Run(WordGradeContext ctx, System.Text.Json.JsonElement d, string label)
    {
        string name = d.Str("filename");
        if (!ctx.InitialSettings.TryGetValue(WordSavedFileCheck.Key(name), out var initial)) throw new InvalidOperationException("開始時の保存先の状態がありません。");
        // The per-user FixedFormat key is chosen by the application's Office version; when the key
        // is missing, office stays null.
        using var office = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\" + WordExpertUserFiles.OfficeVersion(ctx.Application) + @"\Common\FixedFormat");
        // Only a value read as int counts; a missing value or any other value type becomes null.
        int? currentViewFixedFormat = office?.GetValue("ViewFixedFormat") is int viewFixedFormat ? viewFixedFormat : null;
        return WordResultChecks.Result(Evaluate(WordSavedFileCheck.PathFor(name), initial.GetString() ?? "", currentViewFixedFormat), label);
    }
    /// <summary>
    /// Tests run in order: the file exists, it differs from the start state, it has a PDF header,
    /// and the open-after-publish setting is off. The first failing test's message is returned, and
    /// null means pass.
    /// </summary>
    internal static string? Evaluate(string file, string initialFingerprint, int? viewFixedFormat)
    {
        if (!File.Exists(file)) return "指定された名前で、PDF としてデスクトップに保存してください。";
        if (WordSavedFileCheck.Fingerprint(file) == initialFingerprint) return "開始前からある同名ファイルではなく、今回の文書を保存してください。";
        // Only the first five bytes are read, which is enough to compare against the PDF header.
        byte[] head = new byte[5]; using (var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) s.Read(head, 0, head.Length);
        if (Encoding.ASCII.GetString(head) != "%PDF-") return "ファイルの種類を PDF にして保存してください。";
        // A null setting also fails; only an explicit 0 passes.
        return viewFixedFormat != 0 ? "保存画面で〈発行後にファイルを開く〉のチェックを外して保存してください。" : null;
    }
}

sealed class WordSectionColumnsCheck : ICheck<WordGradeContext>
{
    internal const string Type = "word.sectionColumns";
    public CheckResult Run(WordGradeContext ctx, System.Text.Json.JsonElement d, string label) => WordResultChecks.Result(Evaluate(ctx.Xml, d), label);
    internal static string? Evaluate(OfficePackage xml, System.Text.Json.JsonElement d)
    {
        var body = WordXml.Body(xml);
        // Each section is a list of top-level blocks plus its sectPr. A paragraph whose pPr holds
        // a sectPr closes the current section with those settings, and blocks after the last such
        // paragraph form the final section under the body-level sectPr. For example, p1, p2 (break
        // A), p3 gives [p1,p2] with A and [p3] with the body sectPr.
        var sections = new List<(List<XElement> Blocks, XElement? Settings)>();
        var current = new List<XElement>();
        // The body-level sectPr is left out here because it is attached to the final section
        // afterwards.
        foreach (var e in body.Elements().Where(e => e.Name != WordXml.W + "sectPr"))
        {
            current.Add(e);
            if (e.Element(WordXml.W + "pPr")?.Element(WordXml.W + "sectPr") is { } settings)
            {
                sections.Add((current, settings));
                current = new List<XElement>();
            }
        }
        sections.Add((current, body.Element(WordXml.W + "sectPr")));
        string start = d.Str("start"), last = d.Str("end");
        // Returns the index of the first section holding a top-level paragraph whose trimmed text
        // equals the given text, or -1 when there is none.
        int SectionIndex(string text) => sections.FindIndex(s => s.Blocks.Any(b => b.Name == WordXml.W + "p" && WordXml.Text(b).Trim() == text));
        int first = SectionIndex(start), lastSection = SectionIndex(last);
        if (first < 0 || lastSection < 0) return "段組みにする見出し・段落を確認してください。本文は書き換えないでください。";
        // Start and end must fall in the same section, meaning no section break splits the range.
        if (first != lastSection) return "指定の範囲をまとめて選択し、1 つの段組みにしてください。";
        var selected = sections[first]; var blocks = selected.Blocks; var cols = selected.Settings?.Element(WordXml.W + "cols");
        // startIndex takes the first matching paragraph and endIndex the last, so repeated text
        // widens the range.
        int startIndex = blocks.FindIndex(b => b.Name == WordXml.W + "p" && WordXml.Text(b).Trim() == start), endIndex = blocks.FindLastIndex(b => b.Name == WordXml.W + "p" && WordXml.Text(b).Trim() == last);
        // Blocks outside the range may remain only if they have no text, so empty paragraphs
        // around the range still pass.
        if (blocks.Take(startIndex).Concat(blocks.Skip(endIndex + 1)).Any(b => WordXml.Text(b).Trim().Length > 0))
            return "指定された段落だけを段組みにしてください。範囲の前後の段落まで含めないでください。";
        // A missing cols element or num attribute counts as one column.
        if ((WordXml.Int(cols, WordXml.W + "num") ?? 1) != d.GetProperty("columns").GetInt32()) return "段数を確認してください。";
        if (d.Bool("separator") is true && (string?)cols?.Attribute(WordXml.W + "sep") is not ("1" or "true" or "on")) return "〈境界線を引く〉にチェックを付けてください。";
        // Widths count as equal unless equalWidth is explicitly "0" or "false". A missing cols
        // element also counts as equal, so cols is non-null on the unequal branches below.
        bool equal = cols?.Attribute(WordXml.W + "equalWidth")?.Value is not ("0" or "false");
        var widths = cols?.Elements(WordXml.W + "col").Select(c => WordXml.Int(c, WordXml.W + "w") ?? 0).ToList() ?? new List<int>();
        // With unequal widths set, columns whose w:w values differ by at most 2 still pass as
        // equal.
        if (!equal && widths.Count > 0 && widths.Max() - widths.Min() > 2) return "段の幅は同じにしてください（〈段の幅をすべて同じにする〉）。";
        // An unequal layout has a gap after every column but the last; an equal layout uses the
        // single cols space, or 720 when it is absent.
        var spaces = !equal ? cols!.Elements(WordXml.W + "col").SkipLast(1).Select(c => WordXml.Int(c, WordXml.W + "space") ?? 0).ToList()
            : new List<int> { WordXml.Int(cols, WordXml.W + "space") ?? 720 };
        // Returns true when a gap lies outside the tolerance of every expected spacing; tolerance
        // defaults to 0. For example, spacing [840] with tolerance 10 accepts 845 but rejects 851.
        bool AllowedSpace(int actual) => !d.GetProperty("spacing").EnumerateArray().Select(v => v.GetInt32())
            .Any(expected => Math.Abs(expected - actual) <= (d.Get("tolerance")?.GetInt32() ?? 0));
        // Having no gaps at all, or any gap that misses every expected value, yields the spacing
        // message.
        if (spaces.Count == 0 || spaces.Any(AllowedSpace)) return "段の間隔を確認してください。〈段組みの詳細設定〉の〈間隔〉に、単位「字」のまま指定の値を入力します。";
        // ほかの範囲では段組みを作らない。
        for (int i = 0; i < sections.Count; i++)
            if (i != first && (WordXml.Int(sections[i].Settings?.Element(WordXml.W + "cols"), WordXml.W + "num") ?? 1) > 1)
                return "指定外の範囲を段組みにしないでください。";
        return null;
    }
}
