/*
 * Grades one PowerPoint layout's background by finding the single layout named in the check data,
 * reading its fill through late-bound COM objects, and passing only an opaque, visible solid fill
 * that overrides the master and uses a listed theme slot whose RGB equals the master's fourth
 * theme color at zero brightness.
 */
using NorraLio.Core;
using System;
using System.Text.Json;

namespace NorraLio.Office.Documents;

/// <summary>
/// レイアウトの背景チェック。
/// マスターの背景に従わず（FollowMasterBackground=0）、表示された透明度 0 の単色塗りつぶしであること、
/// 色がテーマの薄い灰色（背景2 / テキスト2 / ライト2）で明るさ 0 であり、
/// RGB がマスターのテーマ配色 4 番と一致することを確認する。
/// </summary>
internal sealed class PowerPointLayoutBackgroundCheck : ICheck<PowerPointGradeContext>
{
    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        var sls = ctx.Containers(JsonSerializer.SerializeToElement(new { scope = "layout", layout = d.Str("layout") }));
        // Zero matches and several matches both fail, so an ambiguous name is never graded against
        // the wrong layout.
        if (sls.Count != 1) return new CheckResult(false, label, "指定のレイアウトを確認してください。");
        dynamic sl = sls[0];
        dynamic fill = sl.Background.Fill;
        // Transparency is a double, so it is compared with a tolerance; -1 is the COM true value
        // for Visible.
        if ((int)sl.FollowMasterBackground != 0
            || (int)fill.Type != 1                                    // msoFillSolid
            || (int)fill.Visible != -1
            || Math.Abs((double)fill.Transparency) > 0.001)
            return new CheckResult(false, label, "レイアウトの背景を単色で設定してください。");
        int themeColor = fill.ForeColor.ObjectThemeColor;
        int light2 = (int)ctx.Presentation.SlideMaster.Theme.ThemeColorScheme.Colors(4).RGB; // msoThemeLight2
        // Both the slot and the RGB must match, so a slot resolving to another color fails.
        bool ok = (themeColor == 4 || themeColor == 15 || themeColor == 16) // ライト2・テキスト2・背景2
                  && (int)fill.ForeColor.RGB == light2
                  && Math.Abs((double)fill.ForeColor.Brightness) < 0.001;
        return new CheckResult(ok, label,
            "テーマの薄い灰色を選択してください。マスターの背景によってテキスト2・背景2の対応が変わります。");
    }
}
