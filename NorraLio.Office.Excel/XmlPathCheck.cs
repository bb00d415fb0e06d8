/*
 * Checks XML parts of an xlsx package against conditions written as slash-separated element paths.
 * Check takes the part's roots and runs each condition through Cond, which finds elements with
 * Find and filters them with Match and AttrOk. A condition fails when nothing matches, when a
 * match remains under "absent", or when the count differs from "count". Messages prefer the
 * condition's or the definition's "ng" text.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>XML をパス形式の記述で調べる。</summary>
internal sealed class XmlPathCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        var roots = xml.Roots(Req(def, "part"));
        // "conditions":[...] がなければ def 自体を 1 つの条件とみなす
        var conds = def.Get("conditions") is { ValueKind: JsonValueKind.Array } a
            ? a.EnumerateArray().ToList() : [def];
        // With no roots, the check passes only when every condition asks for absence; an empty
        // conditions array also counts as all-absent.
        if (roots.Count == 0)
            return conds.All(c => c.Bool("absent") == true) ? null : def.Str("ng") ?? "対象が見つかりません";
        if (conds.All(c => c.Bool("absent") == true))
        {
            // In the all-absent case every root must pass, and the first failing root and
            // condition supply the message.
            var msg = roots.SelectMany(r => conds.Select(c => Cond(r, c))).FirstOrDefault(x => x != null);
            return msg is null ? null : def.Str("ng") ?? msg;
        }
        // すべての対象が不合格なら、いちばん多くの条件を満たした対象の理由を返す
        var maxRank = -1;
        string? reason = null;
        foreach (var root in roots)
        {
            // rank is the index of the first failing condition, so a higher rank means the root
            // got further. For example, with roots failing at 0 and at 2, the second root's reason
            // is kept.
            var rank = conds.FindIndex(c => Cond(root, c) != null);
            if (rank < 0) return null; // どれか 1 つでも合っていれば合っている
            if (rank > maxRank)
            {
                maxRank = rank;
                var c = conds[rank];
                reason = c.Str("ng") ?? def.Str("ng") ?? Cond(root, c);
            }
        }
        return reason;
    }

    internal static string? Cond(XElement root, JsonElement c)
    {
        var path = c.Str("path") ?? throw new ArgumentException("path がありません");
        var found = Find(root, path).Where(e => Match(e, c)).ToList();
        if (c.Bool("absent") == true)
            return found.Count == 0 ? null : c.Str("ng") ?? path + " が残っています";
        if (found.Count == 0) return c.Str("ng") ?? path + " の設定が見つかりません";
        // count is compared with the number of elements that passed Match, not every element on
        // the path.
        if (c.Get("count") is { } n && found.Count != n.GetInt32())
            return c.Str("ng") ?? $"{path} の数が違います（現在: {found.Count}）";
        return null;
    }

    /// <summary>"group/button[1]/imageMso" のような記述はその通りに取る。</summary>
    public static IEnumerable<XElement> Find(XElement root, string path)
    {
        var seg = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var (n0, i0) = SplitIndex(seg[0]);
        // The first segment is sought at any depth, root included. With an index it picks the i-th
        // same-name element under each parent, which leaves out a parentless root.
        IEnumerable<XElement> set =
            i0 == null
                ? root.DescendantsAndSelf().Where(e => e.Name.LocalName == n0)
                : root.DescendantsAndSelf().Where(e => e.Name.LocalName == n0 && e.Parent != null)
                      .GroupBy(e => e.Parent!).SelectMany(g => TakeIndex(g, i0));
        foreach (var s in seg.Skip(1))
        {
            var (n, i) = SplitIndex(s);
            // Later segments step only to direct children, so "group/button[1]/imageMso" gives the
            // imageMso children of the first button child of every group.
            set = set.SelectMany(e => TakeIndex(e.Elements().Where(x => x.Name.LocalName == n), i));
        }
        return set;
    }

    internal static (string, int?) SplitIndex(string s)
    {
        var m = System.Text.RegularExpressions.Regex.Match(s, @"^(.+)\[(\d+)\]$");
        // Only a trailing bracketed number is split off: "button[2]" gives (button, 2), while
        // "a[x]" stays whole with no index. Indexes are 1-based, and a null index keeps every
        // element.
        return m.Success ? (m.Groups[1].Value, int.Parse(m.Groups[2].Value)) : (s, null);
    }

    internal static IEnumerable<XElement> TakeIndex(IEnumerable<XElement> els, int? idx) =>
        idx is { } i ? els.Skip(i - 1).Take(1) : els;

    private static bool Match(XElement e, JsonElement c)
    {
        if (c.Obj("attrs") is { } attrs)
            foreach (var p in attrs.EnumerateObject())
                if (!AttrOk(e.Attributes().FirstOrDefault(x => x.Name.LocalName == p.Name)?.Value, p.Value)) return false;
        // text compares the element's whole trimmed text exactly, while contains compares
        // normalized text case-insensitively.
        if (c.Str("text") is { } want && e.Value.Trim() != want.Trim()) return false;
        if (c.Bool("nonEmpty") == true && e.Value.Trim().Length == 0) return false;
        if (c.Str("contains") is { } sub && !CheckHelpers.Norm(e.Value).Contains(CheckHelpers.Norm(sub), StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    /// <summary>
    /// true accepts only "1" or "true", while false also accepts a missing attribute. Numbers match
    /// within 0.01 after invariant-culture parsing. An object gives an inclusive range, so
    /// {"min":1,"max":5} accepts "3" and "5" but not "5.5".
    /// </summary>
    private static bool AttrOk(string? a, JsonElement want) => want.ValueKind switch
    {
        JsonValueKind.Null => a == null,
        JsonValueKind.True => a == "1" || a == "true",
        JsonValueKind.False => a == null || a == "0" || a == "false",
        JsonValueKind.Number => a != null && double.TryParse(a,
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
            && Math.Abs(v - want.GetDouble()) < 0.01,
        JsonValueKind.Array => want.EnumerateArray().Any(w => AttrOk(a, w)),
        JsonValueKind.Object => a != null && double.TryParse(a,
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
            && (want.Get("min") is not { } mn || v >= mn.GetDouble())
            && (want.Get("max") is not { } mx || v <= mx.GetDouble()),
        _ => ((Func<bool>)(() =>
        {
            // For strings, "*" needs the attribute present, and a leading ? also lets it be
            // missing.
            var s = want.GetString() ?? "";
            if (s == "*") return a != null;
            if (s.StartsWith("?"))
                return a == null || string.Equals(a.Trim(), s[1..].Trim(), StringComparison.OrdinalIgnoreCase);
            // A leading ~ is a case-insensitive substring test; any other string needs trimmed
            // case-insensitive equality.
            if (s.StartsWith("~")) return a != null && a.Contains(s[1..], StringComparison.OrdinalIgnoreCase);
            return a != null && string.Equals(a.Trim(), s.Trim(), StringComparison.OrdinalIgnoreCase);
        }))(),
    };
}
