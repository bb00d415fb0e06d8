/*
 * Grades a Word document's list formatting against a JSON spec. Each listed paragraph must be
 * found exactly once with its text unchanged, must sit in a list at the expected level, and must
 * match any given bullet style, number format, font and start number. Guard paragraphs outside the
 * target range must then keep their expected list state. The first failing check returns a failed
 * result with a hint; otherwise the check passes.
 */
using System.Linq;
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class WordListChecks : ICheck<WordGradeContext>
{
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        var paragraphs = d.Get("paragraphs")!.Value.EnumerateArray().Select(e => e.GetString()!).ToArray();
        for (int i = 0; i < paragraphs.Length; i++)
        {
            var ranges = ctx.Ranges(JsonSerializer.SerializeToElement(new { text = paragraphs[i], paragraph = true }));
            // Word includes a trailing carriage return in a paragraph range's text, so it is
            // trimmed before comparing with the spec text.
            if (ranges.Count != 1 || ((string)((dynamic)ranges[0]).Text).TrimEnd('\r') != paragraphs[i])
                return new(false, label, "対象の段落を確認してください。元の本文は書き換えないでください。");
            dynamic list = ((dynamic)ranges[0]).ListFormat;
            // A ListType of 0 means the paragraph is not in a list; the expected level defaults to
            // 1 when the spec gives none.
            if ((int)list.ListType == 0 || (int)list.ListLevelNumber != (d.Get("level") is { } lvl ? lvl.GetInt32() : 1))
                return new(false, label, "段落全体に設定したリストの種類・レベルを確認してください。字下げだけではリストのレベルは変わりません。");
            dynamic level = list.ListTemplate.ListLevels[(int)list.ListLevelNumber];
            if (d.Get("numberStyle") is { } ns && (int)level.NumberStyle != ns.GetInt32() || d.Str("numberFormat") is { } nf && (string)level.NumberFormat != nf || d.Str("font") is { } ff && (string)level.Font.Name != ff)
                return new(false, label, "行頭文字・番号書式・フォントを確認してください。全角半角、括弧やピリオドにも注意してください。");
            // Either the literal diamond or the stated character in Wingdings is accepted as the
            // bullet.
            if (d.Bool("diamond") == true && (string)level.NumberFormat != "◆" && !((string)level.NumberFormat == "\uF075" && (string)level.Font.Name == "Wingdings"))
                return new(false, label, "行頭文字を黒いひし形「◆」にしてください。");
            // Numbering must run on consecutively: with start 3, the third paragraph (i = 2) must
            // show 5.
            if (d.Get("start") is { } st && (int)list.ListValue != st.GetInt32() + i)
                return new(false, label, "開始番号と、その後に続く番号を確認してください。");
        }
        if (d.Get("guards") is { } guards)
            foreach (var g in guards.EnumerateArray())
            {
                var ranges = ctx.Ranges(JsonSerializer.SerializeToElement(new { text = g.Str("text"), paragraph = true }));
                if (ranges.Count != 1)
                    return new(false, label, "指定範囲の前後の見出し・段落を確認してください。");
                dynamic list = ((dynamic)ranges[0]).ListFormat;
                // A guard without noList must keep its stated level; a noList guard must not be in
                // any list.
                bool changed = g.Bool("noList") != true ? (int)list.ListLevelNumber != g.Get("level")!.Value.GetInt32() : (int)list.ListType != 0;
                if (changed)
                    return new(false, label, "指定範囲の外の見出し・段落にもリストの変更が反映されています。");
            }
        return new(true, label);
    }
}
