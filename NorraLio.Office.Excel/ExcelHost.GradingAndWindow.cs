/*
 * Grades the tasks of the open workbook and positions the Excel window. GradeAll passes every
 * project task to Grade, which builds one grading context, runs each task through _checks and
 * disposes the context afterwards.
 */
using NorraLio.Core;


namespace NorraLio.Office.Excel;

/// <summary>Excel 問題資料の COM オートメーション実装。</summary>
public sealed partial class ExcelHost : IOfficeHost
{
    /// <summary>開いている問題の全項目を採点する。</summary>
    public IReadOnlyList<TaskResult> GradeAll()
    {
        if (_app == null || _wb == null || _project == null)
            throw new InvalidOperationException("問題が開かれていません");

        return Grade(_project.Tasks);
    }


    /// <summary>指定項目の検査を採点する。</summary>
    public IReadOnlyList<TaskResult> Grade(IEnumerable<TaskDef> tasks)
    {
        if (_app == null || _wb == null || _project == null)
            throw new InvalidOperationException("問題が開かれていません");

        // Any exception from this COM read comes before a context is created.
        _ = (string)_wb.Name;
        var ctx = new ExcelGradeContext(_app, _wb);
        // ToList runs every grading before finally disposes the context, which a lazy Select would
        // not do.
        try { return tasks.Select(t => _checks.Grade(ctx, t)).ToList(); }
        finally { ctx.Dispose(); }
    }

    public void PlaceWindow(int x, int y, int width, int height)
    {
        if (_app == null) return;
        try
        {
            // xlNormal(-4143)=最大化を解除
            _app.WindowState = xlNormal;
            // Failures are only logged, never rethrown.
            OfficeWindows.Place((int)_app.Hwnd, x, y, width, height);
        }
        catch (Exception e) { AppPaths.Log("PlaceWindow: " + e.Message); }
    }
}
