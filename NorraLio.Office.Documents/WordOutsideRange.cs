/*
 * Checks that formatting outside a graded Word range is unchanged. It collects the text pieces
 * outside the target: the rest of each paragraph holding a target range, and any representative
 * ranges listed under outside.ranges. From each piece it reads the requested property paths and,
 * if asked, the per-character style names. Verify reads the current document first, then reads a
 * read-only copy of the project file through WithStartDocument, whose callback wraps the copy in a
 * new context so Pieces and Read run against it before it closes.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

// 指定範囲の外が変わっていないかを調べる。
internal static class WordOutsideRange
{
    internal const string Message =
        "指定された範囲の外（同じ段落のほかの文字や、ほかの段落）の書式も変わっています。指定された範囲だけに設定してください。";

    // 指定範囲の外の書式（properties のパスと、style があれば文字ごとのスタイル）が、元の文書と同じか。
    internal static CheckResult Verify(WordGradeContext ctx, JsonElement d, JsonElement outside, string label)
    {
        // The property paths are the keys of d's properties object. When that object is absent the
        // list is empty, so only the style string, if requested, is compared.
        var properties = d.Obj("properties")?.EnumerateObject().Select(p => p.Name).ToList() ?? [];
        var style = d.Get("style") is not null;
        var now = Read(Pieces(ctx, d, outside), properties, style);
        // Read runs inside the callback, while the start copy is still open.
        var start = WithStartDocument(ctx, doc => Read(Pieces(new WordGradeContext(ctx.Application, doc, ctx.Project), d, outside), properties, style));
        // Only keys from the start reading are checked. A piece that exists now but not at the
        // start is ignored, while a start piece missing now fails the check.
        foreach (var (key, values) in start)
            if (!now.TryGetValue(key, out var current) || !current.SequenceEqual(values)) return new(false, label, Message);
        return new(true, label);
    }

    // 指定範囲の外。キーは same0.before / same0.after と range0.0 / range0.1。
    static Dictionary<string, object> Pieces(WordGradeContext ctx, JsonElement d, JsonElement outside)
    {
        var piece = new Dictionary<string, object>(StringComparer.Ordinal);
        var ranges = ctx.Ranges(d.Obj("target") ?? throw new InvalidOperationException("対象がありません。"));

        if (outside.Bool("sameParagraph") == true)
        {
            for (var i = 0; i < ranges.Count; i++)
            {
                dynamic r = ranges[i];
                dynamic document = ctx.Document;
                int start = (int)r.Start, end = (int)r.End;

                var before = (int)r.Paragraphs.First.Range.Start;
                // Subtracting one leaves out the paragraph mark. If the last paragraph ends at
                // 120, after is 119, so a range ending at 119 gets no after piece.
                var after = (int)r.Paragraphs.Last.Range.End - 1;

                // 範囲を含む段落のうち、範囲の前と後ろ（段落記号は含めない）。
                if (start > before) piece[$"same{i}.before"] = document.Range(before, start);
                if (after > end) piece[$"same{i}.after"] = document.Range(end, after);
            }
        }

        if (outside.Get("ranges") is { } rs && rs.ValueKind == JsonValueKind.Array)
        {
            // s counts elements of outside.ranges and still advances when an element yields
            // nothing, so key range{s}.{j} keeps the element index and the sub-range index stable.
            var s = 0;
            foreach (var element in rs.EnumerateArray())
            {
                var reps = ctx.Ranges(element);
                for (var j = 0; j < reps.Count; j++)
                {
                    dynamic rep = reps[j];
                    foreach (dynamic r in ranges)
                    {
                        // 代表が採点対象の範囲と重なっていないこと。
                        if ((int)rep.Start < (int)r.End && (int)r.Start < (int)rep.End)
                            throw new InvalidDataException(
                                $"範囲外の代表に、採点対象の範囲が含まれています: {element.GetRawText()}");
                    }
                    // 空の範囲は入れない。
                    if ((int)rep.End > (int)rep.Start) piece[$"range{s}.{j}"] = rep;
                }
                s++;
            }
        }
        return piece;
    }

    // 範囲ごとに、指定のプロパティを読んで正規化する。
    // style のときは、文字ごとのスタイル名を | でつないだものも加える。
    static Dictionary<string, List<string>> Read(
        Dictionary<string, object> pieces, List<string> properties, bool style)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var (key, range) in pieces)
        {
            // Values keep the order of properties, and the style string is appended last, so lists
            // from the two documents line up position by position.
            var list = properties.Select(path => Normalize(NativeOffice.Get(range, path))).ToList();
            if (style)
            {
                dynamic chars = ((dynamic)range).Characters;
                var parts = new List<string>();
                // Word collections are 1-based, so the loop runs from 1 through Count inclusive.
                for (var i = 1; i <= chars.Count; i++)
                    parts.Add(Convert.ToString(chars[i].Style.NameLocal) ?? "");
                list.Add(string.Join("|", parts));
            }
            result[key] = list;
        }
        return result;
    }

    // 値を比べられる文字列にそろえる。真偽は -1 / 0、数値は小数 2 桁に丸める。
    static string Normalize(object? value) => value switch
    {
        null => "",
        bool b => b ? "-1" : "0",
        string s => s,
        _ when double.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
            out var number) => Math.Round(number, 2).ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "",
    };

    // 元のファイルの写しを読み取り専用で開いて use に渡す。元のファイルは書き換えない。
    internal static T WithStartDocument<T>(WordGradeContext ctx, Func<object, T> use)
    {
        // A GUID in the name keeps copies from colliding, because File.Copy without overwrite
        // throws if the target already exists.
        var copy = Path.Combine(AppPaths.Temp, $"word-start-{Guid.NewGuid():N}{Path.GetExtension(ctx.Project.FilePath)}");
        File.Copy(ctx.Project.FilePath, copy);
        dynamic app = ctx.Application;
        // The current alert setting is saved here so the finally block can restore it after the
        // open.
        var enabled = (int)app.DisplayAlerts;
        object? doc = null;
        // Uses the openPassword from the first setup step that has one. Type.Missing leaves the
        // argument unset when there is none.
        object password = ctx.Project.Setup.Select(s => s.Str("openPassword")).FirstOrDefault(s => s is not null) ?? Type.Missing;
        try
        {
            app.DisplayAlerts = 0;
            doc = app.Documents.Open(FileName: copy, ConfirmConversions: false, ReadOnly: true,
                AddToRecentFiles: false, PasswordDocument: password, Visible: false);
            return use(doc);
        }
        finally
        {
            // 隠しウィンドウをずっと動かしているのでない限り、Close は必須。
            try { if (doc is not null) { ((dynamic)doc).Close(SaveChanges: 0); } }
            finally
            {
                NativeOffice.Release(ref doc);
                app.DisplayAlerts = enabled;
                // The graded document is activated again only when Word is visible.
                if ((bool)app.Visible) ctx.Document.Activate();
                // Failures to delete the temp copy are swallowed, so cleanup cannot replace the
                // result or an earlier exception.
                try { File.Delete(copy); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
