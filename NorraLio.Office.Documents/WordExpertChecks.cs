/*
 * Grades the VBA code in a Word document and registers the expert-level Word checks under their
 * keys. The macro check reads the original standard modules (all except ThisDocument) from the
 * project file's vbaProject.bin. It then snapshots those modules plus NewMacros from the graded
 * document and hands both sets, with the criteria element, to VbaMacroCode.Evaluate.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>
/// 文書のマクロのコードを採点する。
/// </summary>
internal sealed class WordMacroCodeCheck : ICheck<WordGradeContext>
{
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        var known = OriginalModules(ctx.Project.FilePath);
        var actual = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // NewMacros is added so recorded macros are read too; Distinct stops it being snapshotted
        // twice when the material already has a module of that name.
        foreach (var name in known.Keys.Append("NewMacros").Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Each module is snapshotted on its own, so a null result for one module does not drop
            // the others, and later pairs overwrite earlier ones with the same name.
            var part = WordMacroCopyCheck.Snapshot(ctx, [name]);
            if (part != null)
            {
                foreach (var pair in part) actual[pair.Key] = pair.Value;
            }
        }
        // 教材のモジュールがすべて読み取れたかを、取出しの結果で判定する。
        if (known.Keys.Any(k => !actual.ContainsKey(k)))
        {
            // Only a missing original module fails here; a missing NewMacros does not.
            return new CheckResult(false, label,
                "文書のマクロを読み取れませんでした。マクロの記録を終了し、VBE（Visual Basic Editor）を閉じてから、もう一度採点してください。");
        }
        return WordExpertXml.Result(VbaMacroCode.Evaluate(actual, known, d), label);
    }

    /// <summary>文書に入れる前の教材にあった標準モジュール。ThisDocument は入れた時点で中身が変わる</summary>
    internal static Dictionary<string, string> OriginalModules(string file) =>
        VbaProject.ReadModules(OfficePackage.Open(file).BinaryPart("word/vbaProject.bin"))
            .Where(kv => !kv.Key.Equals("ThisDocument", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
}

internal static class WordExpertChecks
{
    /// <summary>
    /// Each Add call returns the registry, which is what lets the calls chain.
    /// </summary>
    internal static CheckRegistry<WordGradeContext> AddWordExpertChecks(this CheckRegistry<WordGradeContext> registry) =>
        registry
            .Add("word.docDefaultFont", new WordDocDefaultFontCheck())
            .Add("word.combine", new WordCombineCheck())
            .Add("word.keepRunFormat", new WordKeepRunFormatCheck())
            .Add("word.restriction", new WordRestrictionCheck())
            .Add("word.styleDefinition", new WordStyleDefinitionCheck())
            .Add("word.savedTemplate", new WordSavedTemplateCheck())
            .Add("word.designFile", new WordDesignFileCheck())
            .Add("word.qatControl", new WordQatControlCheck())
            .Add("word.macroSecurity", new WordMacroSecurityCheck())
            .Add("word.buildingBlock", new WordBuildingBlockCheck())
            .Add("word.mergeRecipients", new WordMergeRecipientsCheck())
            .Add("word.mergeSourceEdit", new WordMergeSourceEditCheck())
            .Add("word.mergeNewList", new WordMergeNewListCheck())
            .Add("word.macroCode", new WordMacroCodeCheck());
}
