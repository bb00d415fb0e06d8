/*
 * Grades a footnote, or an endnote when kind is "endnote": exactly one note of that kind must hold
 * the text, its reference mark must sit right after the only match of after, and no note of the
 * other kind may hold that text.
 */
using System.Collections.Generic;
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class WordNoteChecks : ICheck<WordGradeContext> {
  public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) {
    string text = d.Str("text");
    string after = d.Str("after");
    bool endnote = d.Str("kind") == "endnote";

    // The mark must start at this match's End, so a match ending at 42 needs Reference.Start 42.
    List<dynamic> hits = ctx.Ranges(JsonSerializer.SerializeToElement(new { text = after }));
    if (hits.Count != 1) return new CheckResult(false, label, "脚注を挿入する文字列が見つかりません。");
    int insertedStart = hits[0].End;
    int matching = 0;
    int marked = 0;
    dynamic notes = endnote ? ctx.Document.Endnotes : ctx.Document.Footnotes;
    // Indexed from 1 through Count.
    for (int i = 1; i <= (int)notes.Count; i++) {
      dynamic note = notes[i];
      if (Content(note) == text) {
        matching++;
        if ((int)note.Reference.Start == insertedStart) marked++;
      }
    }
    dynamic others = endnote ? ctx.Document.Footnotes : ctx.Document.Endnotes;
    bool elsewhere = false;
    for (int i = 1; i <= (int)others.Count; i++) {
      if (Content(others[i]) == text) elsewhere = true;
    }
    bool ok = matching == 1 && marked == 1 && !elsewhere;
    return new CheckResult(ok, label,
        ok ? null : "脚注／文末脚注の種類・挿入位置・内容を確認してください。同じ内容の脚注を追加で残さないでください。");
  }

  private static string Content(dynamic note) {
    string t = (string)note.Range.Text;
    // Drops one trailing carriage return before comparing.
    return t.EndsWith('\r') ? t[..^1] : t;
  }
}
