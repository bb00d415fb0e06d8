/*
 * Grades a Word document's protection setting against the check data `d`. First, the live
 * document's ProtectionType must equal the expected number. When that number is 0, revision
 * tracking must also be on. Next, the document's WordOpenXML is written to a temporary file,
 * opened hidden with alerts off, and unprotected with the given password. Any cleanup step runs
 * whatever the outcome, and the temp file is deleted at the end.
 */
using NorraLio.Core;
using System.Text.Json;
using System.Text;

namespace NorraLio.Office.Documents;

/// <summary>Word 文書の保護。</summary>
internal sealed class WordProtectionChecks : ICheck<WordGradeContext>
{
	public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
	{
		int expected = d.Get("protectionType")!.Value.GetInt32();
		if ((int)ctx.Document.ProtectionType != expected)
			return new CheckResult(false, label, "指定された種類の保護を設定してください。");
		if (expected == 0 && !(bool)ctx.Document.TrackRevisions)
			return new CheckResult(false, label, "変更履歴の記録をロックしてください。");

		// A GUID in the name keeps repeated checks from colliding, and testing a copy leaves the
		// graded document's protection untouched.
		string copy = Path.Combine(AppPaths.Temp, $"verify-protection-{Guid.NewGuid():N}.xml");
		dynamic? verify = null;
		// Saved so the finally block can put back whatever alert level Word had before the copy
		// was opened.
		int previousAlerts = ctx.Application.DisplayAlerts;
		try
		{
			// UTF8Encoding(false) writes the XML without a byte order mark.
			File.WriteAllText(copy, (string)ctx.Document.WordOpenXML, new UTF8Encoding(false));
			ctx.Application.DisplayAlerts = 0;
			verify = ctx.Application.Documents.Open(FileName: copy, ConfirmConversions: false, ReadOnly: false,
				AddToRecentFiles: false, Visible: false);
			// If the copy came back unprotected, the later -1 test would pass without the password
			// ever being checked, so this case throws instead.
			if ((int)verify.ProtectionType != expected)
				throw new InvalidDataException("保護の確認用コピーが元の設定を保持していません。");
			try
			{
				verify.Unprotect(Password: d.Str("password"));
			}
			catch (System.Runtime.InteropServices.COMException ex)
			when (!CheckRegistry<object>.IsBusy(ex) && (ex.Message.Contains("パスワード", StringComparison.Ordinal) ||
				(ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase))))
			{
				// Reached only for a COM error that is not a busy error and whose message mentions
				// a password; any other exception propagates after cleanup.
				return new CheckResult(false, label, "保護を解除するパスワードが問題の指定と異なります。");
			}
			// With no error from Unprotect, the check passes only if the copy now reports
			// ProtectionType -1.
			return new CheckResult((int)verify.ProtectionType == -1, label, "保護を解除するパスワードを確認してください。");
		}
		finally
		{
			try
			{
				verify?.Close(SaveChanges: 0);
			}
			finally
			{
				// Runs even if Close throws, so the COM reference is always released and Word's
				// state restored.
				NativeOffice.Release(ref verify);
				ctx.Application.DisplayAlerts = previousAlerts;
				// Opening the copy can change the active window, so the original document is
				// brought back when Word is on screen.
				if ((bool)ctx.Application.Visible)
					ctx.Document.Activate();
				if (File.Exists(copy))
					File.Delete(copy);
			}
		}
	}
}
