/*
 * Grades a Word copy-and-paste exercise. It finds the destination text, the source shape and the
 * pasted text through the context, then checks placement, leftover characters and fonts in turn,
 * and returns the message of the first check that fails.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>
/// The single "after" match anchors every later position check, and unchanged source shape text is
/// what separates a copy from a cut.
/// </summary>
sealed class WordPasteTextCheck:ICheck<WordGradeContext>{public CheckResult Run(WordGradeContext ctx,JsonElement d,string label){var afters=ctx.Ranges(JsonSerializer.SerializeToElement(new{text=d.Str("after")}));if(afters.Count!=1)return new(false,label,"貼り付け先の文字列を残してください。");object after=afters[0];var sources=ctx.Graphics(d.Obj("source")!.Value);if(sources.Count!=1||(string)((dynamic)sources[0]).TextFrame.TextRange.Text!=d.Str("sourceText"))return new(false,label,"切り取りではなくコピーを行い、元のテキストボックスの文字を残してください。");
// Adjacency means the pasted range starts where the anchor ends, so an anchor End of 10 requires a
// pasted Start of 10.
string text=d.Str("text");var pasted=ctx.Ranges(JsonSerializer.SerializeToElement(new{text=text}));if(pasted.Count!=1||(int)((dynamic)pasted[0]).Start!=(int)((dynamic)after).End)return new(false,label,"指定された文字列を、矢印の直後へ1回貼り付けてください。");
// With a pasted End of 15 and a first-paragraph end of 16, the span from 15 to 16 must hold only
// "\r", which rejects trailing spaces or extra text. After that, the pasted range's ASCII, East
// Asian and complex-script font names must equal the anchor's.
object r=pasted[0];if((int)((dynamic)r).End>=(int)((dynamic)after).Paragraphs[1].Range.End)return new(false,label,"矢印の直後の同じ段落へ貼り付けてください。");if((string)ctx.Document.Range((int)((dynamic)r).End,(int)((dynamic)after).Paragraphs[1].Range.End).Text!="\r")return new(false,label,"指定の文字列だけを貼り付け、余分な文字や空白を加えないでください。");if((string)((dynamic)after).Font.Name!=d.Str("destinationFont"))return new(false,label,"貼り付け先のフォントは変更しないでください。");foreach(string f in new[]{"Font.NameAscii","Font.NameFarEast","Font.NameBi"})if(!Equals(NativeOffice.Get(r,f),NativeOffice.Get(after,f)))return new(false,label,"日本語と英字のフォントを、それぞれ貼り付け先に合わせてください。");if(!WordChecks.Properties(after,d,label).Ok)return new(false,label,"貼り付け先の書式は変更しないでください。");if(!WordChecks.Properties(r,d,label).Ok)return new(false,label,"貼り付け先の書式に合わせてください。元の太字・下線を残す「書式を結合」とは異なります。");return new(true,label);}}
