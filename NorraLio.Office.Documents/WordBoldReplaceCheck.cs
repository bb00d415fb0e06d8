using System.Linq;
using System.Text.Json;
using NorraLio.Core;
namespace NorraLio.Office.Documents;
/// <summary>
/// Passes only if every expected paragraph text is found exactly once and still has its recorded
/// length, so the text itself was kept. Span offsets are zero-based while Word's Characters are
/// one-based: start 0, length 3 covers characters 1 through 3. A Bold value of -1 marks a bold
/// span, which must carry the target color; any other span must keep its own recorded color. A
/// final pass over every non-blank character of the document, including text added later, requires
/// that bold and the target color always appear together.
/// </summary>
internal sealed class WordBoldReplaceCheck : ICheck<WordGradeContext>{public CheckResult Run(WordGradeContext ctx,JsonElement d,string label){int color=d.Get("color")!.Value.GetInt32();foreach(var paragraph in d.Get("paragraphs")!.Value.EnumerateArray()){var matches=ctx.Ranges(JsonSerializer.SerializeToElement(new{text=paragraph.Str("text")}));if(matches.Count!=1)return Fail("元の文章を削除・置換せず、文字の色だけを変更してください。");dynamic r=matches[0];if((int)r.Characters.Count!=paragraph.Get("length")!.Value.GetInt32())return Fail("元の文字列を残して、書式だけを置換してください。");foreach(var span in paragraph.Get("spans")!.Value.EnumerateArray()){int start=span.Get("start")!.Value.GetInt32(),len=span.Get("length")!.Value.GetInt32(),bold=span.Get("bold")!.Value.GetInt32();var spanRange=r.Duplicate;spanRange.SetRange((int)r.Characters[start+1].Start,(int)r.Characters[start+len].End);if((int)spanRange.Font.Bold!=bold)return Fail("元の太字を解除したり、太字でない文字まで太字にしたりしないでください。");int value=bold==-1?color:span.Get("color")!.Value.GetInt32();if(!WordStandardColors.Same((int)spanRange.Font.Color,value))return Fail(bold==-1?"すべての太字の文字を赤にしてください。":"太字でない文字の色は変更しないでください。");}}dynamic characters=ctx.Document.Content.Characters;for(int i=1;i<=(int)characters.Count;i++){dynamic character=characters[i];string ch=(string)character.Text??"";if(ch.All(c=>char.IsWhiteSpace(c)||char.IsControl(c)))continue;bool bold=(int)character.Font.Bold==-1;int value=character.Font.Color;if(bold&&!WordStandardColors.Same(value,color))return Fail("追加した文字も含め、すべての太字を赤にしてください。");if(!bold&&WordStandardColors.Same(value,color))return Fail("太字でない文字まで赤にしないでください。");}return new(true,label,null);CheckResult Fail(string reason)=>new(false,label,reason);}}
