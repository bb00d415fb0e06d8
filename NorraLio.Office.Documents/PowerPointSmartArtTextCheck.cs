using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;
internal sealed class PowerPointSmartArtTextCheck : ICheck<PowerPointGradeContext>
{
    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        var shapes = ctx.Shapes(d.Obj("target").Value);
        // Passes only when the target resolves to exactly one shape that is a placeholder, has no
        // SmartArt and has a text frame.
        if (shapes.Count != 1 || (int)shapes[0].Type != (int)MsoShapeType.msoPlaceholder || (int)shapes[0].HasSmartArt != 0 || (int)shapes[0].HasTextFrame == 0)
            return new(false, label, "元のSmartArtをテキストに変換してください。図形やテキストボックスへの置換とは区別します。");
        dynamic textRange = shapes[0].TextFrame.TextRange;
        string[] expected = [.. d.Get("paragraphs").Value.EnumerateArray().Select(x => x.GetString()!)];
        // The paragraph count must equal the expected count, so extra or dropped items fail here
        // before any text is compared.
        if ((int)textRange.Paragraphs().Count != expected.Length)
            return new(false, label, "元のすべての項目を残して変換してください。");
        for (int i = 0; i < expected.Length; i++)
        {
            // Paragraph indexing is 1-based, so the item at expected[i] is paragraph i + 1, taken
            // as a range of one.
            dynamic p = textRange.Paragraphs(i + 1, 1);
            // Each paragraph's text carries a trailing '\r' paragraph mark, which is trimmed
            // before the exact comparison. The paragraph must also be at indent level 1 with a
            // visible bullet of type 1.
            if (((string)p.Text).TrimEnd('\r') != expected[i] || (int)p.IndentLevel != 1 ||
                (int)p.ParagraphFormat.Bullet.Visible != (int)MsoTriState.msoTrue || (int)p.ParagraphFormat.Bullet.Type != 1)
                return new(false, label, "元の文字・順番を保ち、すべての段落を箇条書きにしてください。");
        }
        return new(true, label, null);
    }
}
