/*
 * Wraps a running Excel application and workbook for grading. On first access, Xml saves a copy of
 * the workbook to a temporary file and parses it as OOXML, caching the result so later checks
 * reuse one snapshot. Dispose keeps that snapshot as last-grade in the app root and deletes the
 * temporary file. The registry maps kind strings to check objects, and the helpers build pass or
 * fail results and verify protection password hashes read from element attributes.
 */
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>
/// 採点コンテキスト。開いている Excel の Workbook を受け取り、
/// 初回アクセス時に「コピーへ保存 → OOXML を解析」する。
/// </summary>
public sealed class ExcelGradeContext : IDisposable
{
    /// <summary>
    /// _xml caches the parsed snapshot, and _copy is the temporary file path. _copy is set only
    /// once a save is attempted, which is how Dispose knows whether there is a file to keep and
    /// delete.
    /// </summary>
    private XlsxXml? _xml;
    private string? _copy;

    public dynamic App { get; }
    public dynamic Workbook { get; }

    /// <summary>一般数式チェック用のセッション。</summary>
    internal GeneralFormulaSession? GeneralFormulaSession { get; set; }

    /// <summary>
    /// In live mode, Xml is produced lazily from the open workbook the first time it is read.
    /// </summary>
    public ExcelGradeContext(dynamic app, dynamic wb) { App = app; Workbook = wb; }

    /// <summary>OOXML ファイルから直接採点する。</summary>
    public ExcelGradeContext(XlsxXml xml) { App = null!; Workbook = null!; _xml = xml; }

    public XlsxXml Xml
    {
        get
        {
            // Once a parse has succeeded, the cached snapshot is returned without saving the
            // workbook again.
            if (_xml is not null) return _xml;
            var ext = ".xlsx";
            try
            {
                // Keeping the workbook's own extension, for example .xlsm, saves the copy in the
                // same format. If FullName cannot be read, .xlsx is used instead.
                ext = Path.GetExtension((string)Workbook.FullName);
            }
            catch { }
            // The N format gives 32 hex digits without hyphens, so each save gets a distinct file
            // name.
            _copy = Path.Combine(AppPaths.Temp, $"grade_{Guid.NewGuid():N}{ext}");
            // 保存時の確認ダイアログを抑止する
            bool prev = (bool)App.DisplayAlerts;
            App.DisplayAlerts = false;
            // The finally block restores the user's DisplayAlerts value even when recalculation or
            // saving throws.
            try
            {
                // 手動計算モードなら保存前に再計算する
                if ((int)App.Calculation == -4135) App.Calculate();
                // SaveCopyAs writes the current in-memory state to the temporary path and leaves
                // the open workbook's own path unchanged.
                Workbook.SaveCopyAs(_copy);
            }
            finally { App.DisplayAlerts = prev; }
            _xml = new XlsxXml(_copy);
            return _xml;
        }
    }

    /// <summary>ワークシートを名前で取得する。</summary>
    public dynamic Sheet(string name) => Workbook.Worksheets[name];

    public void Dispose()
    {
        // The formula session is released first, whether or not a snapshot was ever made.
        GeneralFormulaSession?.Dispose();
        if (_copy is null) return;
        // The snapshot is kept as last-grade plus its extension in the root folder, replacing any
        // earlier one. Both file steps swallow errors, so file problems do not escape Dispose.
        try { File.Copy(_copy, Path.Combine(AppPaths.Root, "last-grade" + Path.GetExtension(_copy)), true); } catch { }
        try { File.Delete(_copy); } catch { }
    }
}

/// <summary>採点チェック集。kind → チェックを登録していく。</summary>
public static class ExcelChecks
{
    /// <summary>
    /// Each kind string in a check definition selects the matching check, with one instance per
    /// kind in each registry built here.
    /// </summary>
    public static CheckRegistry<ExcelGradeContext> CreateRegistry()
    {
        return new CheckRegistry<ExcelGradeContext>()
            .Add("excel.general", new GeneralCheck())
            .Add("excel.general.formula", new GeneralFormulaCheck())
            .Add("excel.app", new AppSettingCheck())
            .Add("excel.workbook.protected", new WorkbookProtectedCheck())
            .Add("excel.sheet.protected", new SheetProtectedCheck())
            .Add("excel.sheet.allowEditRange", new AllowEditRangeCheck())
            .Add("excel.range.locked", new RangeLockedCheck())
            .Add("excel.cells.values", new CellValuesCheck())
            .Add("excel.rows", new RowsCheck())
            .Add("excel.formula", new FormulaCheck())
            .Add("excel.com", new ComCheck())
            .Add("excel.vba", new VbaCheck())
            .Add("excel.registry", new RegistryCheck())
            .Add("excel.lookupValues", new LookupValuesCheck())
            .Add("excel.scenarios", new ScenariosCheck())
            .Add("excel.scenarioReport", new ScenarioReportCheck())
            .Add("excel.chart.histogram", new HistogramCheck())
            .Add("excel.chart.source", new ChartSourceCheck())
            .Add("excel.sheet.exists", new SheetExistsCheck())
            .Add("excel.pivot.groupBy", new PivotGroupCheck())
            .Add("excel.pivot.filter", new PivotFilterCheck())
            .Add("excel.consolidation", new ConsolidationCheck())
            .Add("excel.sortedRows", new SortedRowsCheck())
            .Add("manual", new ManualCheck())
            .Add("excel.xml", new XmlPathCheck())
            .Add("excel.cell.style", new CellStyleCheck())
            .Add("excel.hyperlink", new HyperlinkCheck())
            .Add("excel.definedName", new DefinedNameCheck())
            .Add("file.exists", new FileExistsCheck())
            .Add("excel.range.numberFormat", new NumberFormatCheck())
            .Add("excel.validation", new ValidationCheck())
            .Add("excel.outline", new OutlineCheck())
            .Add("excel.outline.rowsByValue", new OutlineRowsByValueCheck())
            .Add("excel.subtotal", new SubtotalCheck())
            .Add("excel.cf.rule", new CfRuleCheck())
            .Add("excel.cf.iconSet", new IconSetCheck());
    }

    /// <summary>
    /// Ok carries no detail, while Ng carries a reason that callers may leave empty.
    /// </summary>
    internal static CheckResult Ok(string label) => new(true, label, null);
    internal static CheckResult Ng(string label, string detail) => new(false, label, detail);

    /// <summary>OOXML のパスワードハッシュ照合。prefix を指定すると属性名に接頭辞を付けて読む
    /// （例: workbookProtection は workbook- 付き）。</summary>
    internal static bool? VerifyPassword(XElement el, string? password, string prefix = "")
        => NorraLio.Core.OoxmlPassword.Verify(password, n => (string?)el.Attribute(
            prefix == "" ? n : prefix + char.ToUpperInvariant(n[0]) + n[1..]));
}
