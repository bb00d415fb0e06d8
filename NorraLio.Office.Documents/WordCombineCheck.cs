/*
 * Grades a Word "combine documents" task by comparing three packages: the graded document, the
 * original, and the revised source file named by the data's source key under the project folder.
 * Run passes Evaluate's result to WordExpertXml.Result. Evaluate returns null on a pass, or the
 * message of the first failing step. Revision marks must exist. The accepted text must contain
 * every revised paragraph and no original paragraph that the revision dropped. The rejected text
 * must still contain every original paragraph.
 */
using System.IO;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>
/// スキル 3.3.4.3「文書を組み込む」。
/// 現在の文書（元の文書）に変更履歴（w:ins / w:del）があり、変更を承諾した本文が変更された文書の本文と同じで、
/// 変更を拒否した本文が元の文書の本文と同じであること。
/// </summary>
internal sealed class WordCombineCheck : ICheck<WordGradeContext>
{
    // source は WordGradeContext.Project で組み立てた絶対パス（入口のフォルダ文法を通さない）。
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) =>
        WordExpertXml.Result(Evaluate(ctx.Xml, WordExpertXml.Original(ctx),
            OfficePackage.Open(Path.Combine(ctx.Project.Folder, d.Str("source")))), label);

    internal static string? Evaluate(OfficePackage actual, OfficePackage original, OfficePackage source)
    {
        XNamespace w = WordExpertXml.W;
        XElement b = WordExpertXml.Body(actual);
        // A single w:ins or w:del at any depth of the body is enough to pass this step.
        if (!b.Descendants().Any(e => e.Name == w + "ins" || e.Name == w + "del"))
        {
            return "現在の文書に変更履歴がありません。〈校閲〉タブの〈比較〉→〈組み込み〉で、" +
                   "変更内容を元の文書（現在の文書）に表示してください。";
        }
        // The accepted and rejected views come from the same body, read through RevisionText with
        // true and false.
        string accepted = WordExpertXml.RevisionText(b, true);
        string rejected = WordExpertXml.RevisionText(b, false);
        var revised = WordExpertXml.NonEmptyParagraphs(source).ToHashSet(StringComparer.Ordinal);
        var old = WordExpertXml.NonEmptyParagraphs(original).ToList();
        // Each paragraph check is an ordinal substring test against one body string, so a
        // paragraph passes if its text appears anywhere, even inside a longer paragraph.
        if (revised.Any(t => !accepted.Contains(t, StringComparison.Ordinal)))
        {
            return "組み込んだ内容が問題の指定と違います。元の文書に現在の文書、" +
                   "変更された文書に指定の資料を選び、変更内容は元の文書に表示してください。";
        }
        // 承諾した本文に、変更された文書にない元の段落が残っていないこと。
        if (old.Any(t => !revised.Contains(t) && accepted.Contains(t, StringComparison.Ordinal)))
        {
            return "組み込んだ内容が問題の指定と違います。元の文書に現在の文書、" +
                   "変更された文書に指定の資料を選び、変更内容は元の文書に表示してください。";
        }
        // 拒否（保つ、の立場）した本文は、元の文書の本文と同じでなければならない
        // （追記・書き換え・削除を行っていれば一致しない）。
        if (old.Any(t => !rejected.Contains(t, StringComparison.Ordinal)))
        {
            return "現在の文書の元の内容が変更履歴として残っていません。" +
                   "手で書き換えず、〈組み込み〉で取り込んでください。";
        }
        return null;
    }
}
