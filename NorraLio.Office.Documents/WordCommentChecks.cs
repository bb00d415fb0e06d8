/*
 * Grades a Word document's comments against a JSON spec that asks for a comment to be added,
 * deleted, resolved or replied to. Run gathers top-level comments through the late-bound Word
 * object model and picks those anchored to the target text. It then applies the test for the
 * action and checks that each listed preserved comment survives exactly once. Scope and Text trim
 * trailing marks so Word strings compare equal to spec strings.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>Checks for Word comments.</summary>
internal sealed class WordCommentChecks : ICheck<WordGradeContext>
{
    public CheckResult Run(
        WordGradeContext ctx,
        JsonElement d,
        string label)
    {
        var live = new List<dynamic>();
        // Word collections are 1-based, so the loop runs from 1 to Count inclusive. Comments with
        // an Ancestor are replies and are left out.
        for (int i = 1; i <= (int)ctx.Document.Comments.Count; i++)
        {
            dynamic c = ctx.Document.Comments[i];
            if (c.Ancestor == null) live.Add(c);
        }

        string target = JsonExt.Str(d, "target");
        // A comment matches if its anchor equals target. When alternativeTarget is given, it also
        // matches if its anchor equals that text and the anchor's first paragraph equals target.
        List<dynamic> matches = live.Where(c =>
            Scope(c) == target
            || (JsonExt.Str(d, "alternativeTarget") is string alt
                && Scope(c) == alt
                && ((string)c.Scope.Paragraphs[1].Range.Text).TrimEnd('\r')
                    == target)).ToList();

        string action = JsonExt.Str(d, "action");
        if (action == "delete")
        {
            if (matches.Count > 0)
                return new CheckResult(
                    false,
                    label,
                    "指定のコメントを削除してください。"
                    + "解決だけでは削除になりません。");
            // The anchored text must still occur exactly once, so deleting the body text along
            // with the comment fails.
            if (ctx.Ranges(
                    JsonSerializer.SerializeToElement(
                        new { text = target })).Count != 1)
                return new CheckResult(
                    false,
                    label,
                    "コメントの対象になっていた本文は削除しないでください。");
        }
        else
        {
            // Every action other than delete, including an unknown one, needs exactly one match.
            if (matches.Count != 1)
                return new CheckResult(
                    false,
                    label,
                    "指定の文字列全体に付いたコメントを確認してください。");
            dynamic comment = matches[0];
            if ((action == "add")
                && Text(comment) != JsonExt.Str(d, "text"))
                return new CheckResult(
                    false,
                    label,
                    "コメントの内容が指定と一致しません。");
            if (action == "resolve" && !(bool)comment.Done)
                return new CheckResult(
                    false,
                    label,
                    "コメントを削除せず、スレッドを解決してください。");
            if (action == "reply")
            {
                var replies = new List<string>();
                // Replies is also 1-based. Only a single reply whose text equals the spec text
                // passes.
                for (int i = 1; i <= (int)comment.Replies.Count; i++)
                    replies.Add(Text(comment.Replies[i]));
                if (replies.Count != 1
                    || replies[0] != JsonExt.Str(d, "text"))
                    return new CheckResult(
                        false,
                        label,
                        "元のコメントへの返信として、"
                        + "指定の内容を入力してください。");
            }
        }

        JsonElement? preserve = JsonExt.Get(d, "preserve");
        if (preserve.HasValue)
        {
            // Each preserve item must match exactly one live comment by anchor and text, so
            // duplicates fail as well.
            foreach (JsonElement item in preserve.Value.EnumerateArray())
                if (live.Count(c =>
                        Scope(c) == JsonExt.Str(item, "target")
                        && Text(c) == JsonExt.Str(item, "text")) != 1)
                    return new CheckResult(
                        false,
                        label,
                        "指定されていないコメントは残してください。");
        }

        return new CheckResult(true, label);
    }

    private static string Scope(dynamic c)
    {
        return ((string)c.Scope.Text).TrimEnd('\r');
    }

    private static string Text(dynamic c)
    {
        return ((string)c.Range.Text).TrimEnd('\r', (char)5);
    }
}
