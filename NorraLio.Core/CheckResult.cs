/*
 * Holds one check's verdict, label, optional detail and two flags.
 */
namespace NorraLio.Core;

/// <summary>1つのチェックの判定。Manual は自己採点。</summary>
public sealed record CheckResult(bool Ok, string Label, string? Detail = null)
{
    public bool Manual { get; init; }

    public bool SavedOnExit { get; init; }
}
