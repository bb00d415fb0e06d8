/*
 * Grades whether a Word document holds exactly one inline shape of type 2, not shown as an icon,
 * whose link points at the task's source file. Shapes of type 1 or 2 are collected first. Checks
 * then run in order, and the first failure returns its message: link target, automatic update, a
 * single unlocked field, and placement at the end.
 */
namespace NorraLio.Office.Documents;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using NorraLio.Core;

/// <summary>
/// リンク付きオブジェクト挿入の採点。
/// 課題定義の source（素材文書のファイル名）がリンク先になっているかを確認する。
/// </summary>
internal sealed class WordLinkedObjectCheck : ICheck<WordGradeContext>
{
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        // 指定の素材文書を「リンク付きオブジェクト」として挿入（解除やロックはしない）
        var objs = new List<dynamic>();
        // The collection is indexed from 1, so the loop runs from 1 through Count inclusive.
        for (int i = 1; i <= (int)ctx.Document.InlineShapes.Count; i++)
        {
            var s = ctx.Document.InlineShapes[i];
            if ((int)s.Type is 1 or 2) objs.Add(s);
        }
        // Zero shapes or several shapes both fail here, so a duplicate insertion is rejected even
        // if one copy is correct.
        if (objs.Count != 1)
            return new CheckResult(false, label, "指定された文書を、リンク付きオブジェクトとして1つ挿入してください。");
        var link = objs[0];
        if ((int)link.Type != 2 || (bool)link.OLEFormat.DisplayAsIcon)
            return new CheckResult(false, label, "埋め込みやアイコンではなく、文書の内容をリンク付きで挿入してください。");

        var sourceName = JsonExt.Str(d, "source");
        string actual = Path.GetFullPath((string)link.LinkFormat.SourceFullName);
        // Either the practice-materials copy or the project-folder copy is accepted; both paths
        // are normalised and compared case-insensitively.
        if (!new[] { Path.Combine(AppPaths.Data, "practice-materials", ctx.Project.Subject, ctx.Project.Id, sourceName), Path.Combine(ctx.Project.Folder, sourceName) }
                .Any(p => string.Equals(Path.GetFullPath(p), actual, StringComparison.OrdinalIgnoreCase)))
            return new CheckResult(false, label, "指定された素材の文書をリンク先にしてください。");
        if ((bool)link.LinkFormat.AutoUpdate != true)
            return new CheckResult(false, label, "リンク先の修正が反映される設定を確認してください。");
        if ((int)link.Range.Fields.Count != 1 || (bool)link.Range.Fields[1].Locked == true)
            return new CheckResult(false, label, "リンクを解除・ロックしないでください。");
        // The text after the object may be empty or only '\r'; Start 0 means no existing text
        // precedes it.
        if (((string)ctx.Document.Range((int)link.Range.End, (int)ctx.Document.Content.End).Text).Any(c => c != '\r') || (int)link.Range.Start == 0)
            return new CheckResult(false, label, "既存の本文を残し、文書の最後に挿入してください。");
        return new CheckResult(true, label);
    }
}
