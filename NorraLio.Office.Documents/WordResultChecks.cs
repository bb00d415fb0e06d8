/*
 * Registers the Word result checks under their string keys on a check registry and provides two
 * helpers that those checks share. One turns an optional error message into a CheckResult, and the
 * other reopens the project's source file as an OfficePackage.
 */
using NorraLio.Core;

namespace NorraLio.Office.Documents;

static class WordResultChecks
{
    internal static CheckRegistry<WordGradeContext> AddWordResultChecks(this CheckRegistry<WordGradeContext> registry) => registry
        .Add("word.savedPdf", new WordSavedPdfCheck())
        .Add("word.textEffect", new WordTextEffectCheck())
        .Add("word.newNumberFormat", new WordNewNumberFormatCheck())
        .Add("word.drawnShape", new WordDrawnShapeCheck())
        .Add("word.drawingResult", new WordDrawingResultCheck())
        .Add("word.formatRevisionsRejected", new WordFormatRevisionsRejectedCheck())
        .Add("word.sectionColumns", new WordSectionColumnsCheck());
    /// <summary>
    /// A null error gives a passing result; any message gives a failure that carries the message as
    /// its detail.
    /// </summary>
    internal static CheckResult Result(string? error, string label) => new(error is null, label, error);
    internal static OfficePackage Original(WordGradeContext ctx) => OfficePackage.Open(ctx.Project.FilePath);
}
