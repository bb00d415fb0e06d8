/*
 * Grades a Word formatting-restriction task from the w:documentProtection element in
 * word/settings.xml and from the style definitions. Evaluate checks in a fixed order and returns
 * the first failing message, or null. It requires protection settings to exist without
 * enforcement, and the edit type to match when the data names one. Only when the data has a
 * formatting object does it go on to check the formatting flag, the allowed and locked style
 * lists, and the styles still used by body paragraphs. Locked resolves a single style's lock state
 * for those list checks.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>
/// スキル 3.2.3.2「書式の変更を制限する」。
/// 〈編集の制限〉の設定があって保護は開始しておらず、〈利用可能な書式を制限する〉= オンで、
/// 許可するスタイルのロックが外れ、指定のスタイルはロックされたままで、
/// 本文で使われていたスタイルが解除されていないこと。
/// </summary>
internal sealed class WordRestrictionCheck : ICheck<WordGradeContext>
{
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) =>
        WordExpertXml.Result(Evaluate(ctx.Xml, d), label);

    internal static string? Evaluate(OfficePackage actual, JsonElement d)
    {
        XNamespace w = WordExpertXml.W;
        XElement? protection = actual.Part("word/settings.xml")?.Root?.Element(w + "documentProtection");
        if (protection is null)
        {
            return "〈編集の制限〉の設定がありません。";
        }
        // 保護は開始しない（enforcement がオンなら不合格）。
        if (WordExpertXml.OnAttribute(protection.Attribute(w + "enforcement")))
        {
            return "文書の保護を開始しています。問題の指示どおり、文書は保護しないでください。";
        }
        // ユーザーに許可する編集の種類（w:edit）は、指定があればそれと一致すること。
        string? edit = d.Str("edit");
        // A missing w:edit attribute casts to null, so this fails whenever the data names an edit
        // type.
        if (edit is not null && (string?)protection.Attribute(w + "edit") != edit)
        {
            return "〈ユーザーに許可する編集の種類を指定する〉で、指定の種類（コメント）を選んでください。";
        }
        // Without a formatting object the remaining checks are skipped and the document passes.
        if (d.Obj("formatting") is not { } f)
        {
            return null;
        }
        if (!WordExpertXml.OnAttribute(protection.Attribute(w + "formatting")))
        {
            return "〈利用可能な書式を制限する〉にチェックがありません。";
        }
        // 許可するスタイルは、ロックが外れていること。
        if (Names(f, "allowed").Any(n => Locked(actual, n)))
        {
            return "許可するスタイルにチェックが入っていません。〈設定〉で指定のスタイルにチェックを付けてください。";
        }
        // 指定のスタイル（locked）は、ロックされたままであること。
        if (Names(f, "locked").Any(n => !Locked(actual, n)))
        {
            return "指定以外のスタイルも許可されています。〈なし〉で選択をすべて解除してから、" +
                   "指定のスタイルだけにチェックを付けてください。";
        }
        // 本文で使われていたスタイル（keepUsed）が、文書から解除されていないこと。
        XElement body = WordExpertXml.Body(actual);
        // Each name is resolved to a style ID, and at least one body paragraph must still carry
        // that ID as its paragraph style.
        foreach (string name in Names(f, "keepUsed"))
        {
            string? id = WordExpertXml.StyleId(actual, name);
            // A name that resolves to no style ID counts as no longer used, so it also fails.
            bool stillUsed = id is not null &&
                body.Descendants(w + "p").Any(par => WordExpertXml.ParagraphStyle(par) == id);
            if (!stillUsed)
            {
                return "許可されていないスタイルが文書から解除されています。メッセージには〈いいえ〉を選んでください。";
            }
        }
        return null;
    }

    /// <summary>
    /// A missing key yields an empty sequence, so the matching list check passes with nothing to
    /// test.
    /// </summary>
    private static IEnumerable<string> Names(JsonElement f, string key) =>
        f.Get(key)?.EnumerateArray().Select(e => e.GetString()!) ?? Enumerable.Empty<string>();

    /// <summary>スタイルがロックされているか（locked 要素 → latentStyles の個別指定 → 未定義なら latentStyles の defLockedState）。</summary>
    internal static bool Locked(OfficePackage pkg, string name)
    {
        XNamespace w = WordExpertXml.W;
        XElement? s = WordExpertXml.Style(pkg, name);
        // The style's own w:locked element takes precedence over anything in latentStyles.
        if (s?.Element(w + "locked") is { } own)
        {
            return WordExpertXml.On(own);
        }
        XElement? ls = WordExpertXml.Styles(pkg)?.Element(w + "latentStyles");
        // The lsdException lookup compares names ignoring case, and the first match is used.
        XElement? lsdException = ls?.Elements(w + "lsdException").FirstOrDefault(e =>
            string.Equals((string?)e.Attribute(w + "name"), name, StringComparison.OrdinalIgnoreCase));
        if (lsdException?.Attribute(w + "locked") is { } indiv)
        {
            return WordExpertXml.OnAttribute(indiv);
        }
        // Reached only when there is neither an own w:locked nor an lsdException locked attribute.
        // A defined style then counts as unlocked, and only a style with no definition falls back
        // to the latentStyles defLockedState attribute.
        return s is null ? WordExpertXml.OnAttribute(ls?.Attribute(w + "defLockedState")) : false;
    }
}
