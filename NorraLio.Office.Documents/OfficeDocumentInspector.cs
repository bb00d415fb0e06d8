/*
 * Finds a document inspector whose Name starts with the given text and calls its Inspect or Fix
 * method through COM late binding, then returns the status number and result text that the call
 * writes back into its two by-reference arguments.
 */
using System.Reflection;

namespace NorraLio.Office.Documents;

/// <summary>
/// 文書の DocumentInspectors に含まれるドキュメント検査を起動します。
/// </summary>
public static class OfficeDocumentInspector
{
    /// <summary>
    /// 名前が一致する最初の検査の Inspect または Fix を起動します。
    /// 状態値と結果の文字列は参照渡しの引数から受け取ります。
    /// </summary>
    /// <param name="document">DocumentInspectors を持つ COM の文書オブジェクトです。</param>
    /// <param name="name">検査名の先頭一致に使う文字列です。</param>
    /// <param name="fix">Fix を起動するなら true です。</param>
    /// <returns>検査の状態値と結果の文字列です。</returns>
    /// <exception cref="InvalidOperationException">該当する検査がありません。</exception>
    public static (int ID, string Text) Run(
        dynamic document,
        string name,
        bool fix = false)
    {
        // The COM collection is indexed from 1 to Count, and Count is read again through dynamic
        // dispatch on every pass.
        for (var i = 1; i <= document.DocumentInspectors.Count; i++)
        {
            dynamic item = document.DocumentInspectors[i];
            var method = fix ? "Fix" : "Inspect";
            // The prefix match is ordinal, so an empty name matches the first inspector.
            if (!((string)item.Name).StartsWith(name, StringComparison.Ordinal)) continue;

            // The call writes its results into this array because both slots are marked
            // by-reference below, and they start as 0 and an empty string.
            object[] arguments = [0, ""];
            var modifiers = new ParameterModifier(2);
            modifiers[0] = true;
            modifiers[1] = true;
            ((object)item).GetType().InvokeMember(
                method,
                BindingFlags.InvokeMethod,
                null,
                item,
                arguments,
                new[] { modifiers },
                null,
                null);
            // A null text result becomes an empty string.
            return (Convert.ToInt32(arguments[0]), Convert.ToString(arguments[1]) ?? "");
        }

        throw new InvalidOperationException("指定のドキュメント検査が見つかりません: " + name);
    }
}
