using System.Text.Json;

namespace NorraLio.Core;

/// <summary>
/// 実施レベル判定のチェックに共通するシグネチャ。
///
/// ctx はチェックの実行に必要な文脈、def はチェック定義の JsonElement、
/// label は表示名。結果は CheckResult で返す。
/// </summary>
public interface ICheck<in TCtx>
{
    /// <summary>
    /// Returns the outcome of one check described by def for the given context.
    /// </summary>
    CheckResult Run(TCtx ctx, JsonElement def, string label);
}
