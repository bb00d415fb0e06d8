/*
 * Checks a worksheet for group subtotal rows. It maps each normalized label in the group column to
 * the rows that hold it. Each group label plus suffix, and the grand label, must then sit on one
 * row with a SUBTOTAL formula of the given function in every value column. It can also check group
 * order and each formula's range, and returns null on success or the first failing message.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

internal sealed class SubtotalCheck : XmlCheck
{
	protected override string? Check(XlsxXml xml, JsonElement def)
	{
		var sheet = Req(def, "sheet");
		CheckHelpers.Sheet(xml, sheet);
		var groupCol = Req(def, "groupColumn");
		var suffix = CheckHelpers.Norm(def.Str("labelSuffix") ?? "平均");
		var grandLabel = CheckHelpers.Norm(def.Str("grandLabel") ?? "全体の平均");
		var func = def.Get("function")?.GetInt32() ?? 1;
		var values = def.Get("valueColumns")?.EnumerateArray().Select(v => v.GetString()!).ToList() ?? new List<string>();
		var groups = def.Get("groups")?.EnumerateArray().Select(v => CheckHelpers.Norm(v.GetString())).ToList() ?? new List<string>();

		// A label found on several rows keeps all of them, so a duplicated summary label can be
		// reported below.
		var labelRows = new Dictionary<string, List<int>>();
		foreach (var r in xml.UsedRows(sheet))
		{
			var g = CheckHelpers.Norm(xml.Value(sheet, groupCol + r));
			if (g.Length == 0) continue;
			if (!labelRows.TryGetValue(g, out var lr)) labelRows[g] = lr = new List<int>();
			lr.Add(r);
		}

		if (def.Get("groupOrder") is { } groupOrder)
		{
			var order = groupOrder.EnumerateArray().Select(v => CheckHelpers.Norm(v.GetString())).ToList();
			// Groups are sorted by their first row, and a group with no rows sorts last.
			if (order.Any(g => !labelRows.ContainsKey(g)) || !groups.OrderBy(g => labelRows.GetValueOrDefault(g)?.Min() ?? int.MaxValue).SequenceEqual(order))
				return "グループの並び順が違います";
		}

		foreach (var label in groups.Select(g => g + suffix).Append(grandLabel))
		{
			if (!labelRows.TryGetValue(label, out var rows)) return $"集計行「{label}」がありません";
			if (rows.Count > 1) return $"集計行「{label}」が {rows.Count} 行あります（先に並べ替えが必要です）";
			foreach (var c in values)
			{
				var f = CheckHelpers.NormFormula(xml.Formula(sheet, c + rows[0]));
				if (!f.StartsWith($"SUBTOTAL({func},")) return $"{c}{rows[0]} が集計（SUBTOTAL({func}, …)）になっていません";
				if (def.Bool("verifyRanges") != true) continue;
				HashSet<int> targets;
				// For a group row, the targets are the data rows of the group name left after
				// cutting the suffix off the label.
				if (label != grandLabel) targets = labelRows.GetValueOrDefault(label.Substring(0, label.Length - suffix.Length)) is { } lrs ? lrs.ToHashSet() : new HashSet<int>();
				else targets = groups.SelectMany(g => labelRows.GetValueOrDefault(g) ?? new List<int>()).ToHashSet();
				if (targets.Count == 0) return $"集計行「{label}」に対応するデータがありません";
				var fm = Regex.Match(f.Replace("$", ""), @"^SUBTOTAL\(\d+,([A-Z]+\d+:[A-Z]+\d+)\)$");
				if (!fm.Success) return $"{c}{rows[0]} の集計対象範囲を確認してください";
				var rg = CellRect.Parse(fm.Groups[1].Value);
				var col = CellRect.Parse(c + "1").C1;
				// The range must cover only this value column and must not include the summary row
				// itself.
				if (rg.C1 != col || rg.C2 != col || (rg.R1 <= rows[0] && rows[0] <= rg.R2)) return $"{c}{rows[0]} の集計対象範囲が違います";
				// Rows in the range that hold SUBTOTAL are skipped, so a grand range can span
				// group subtotal rows. For example, data on rows 2 to 4 with B5 =SUBTOTAL(1,B2:B4)
				// yields {2,3,4}, which matches the targets.
				if (!Enumerable.Range(rg.R1, rg.R2 - rg.R1 + 1).Where(r => !CheckHelpers.NormFormula(xml.Formula(sheet, c + r)).StartsWith("SUBTOTAL(")).ToHashSet().SetEquals(targets))
					return $"{c}{rows[0]} の集計対象に不足または余分な行があります";
				if (def.Bool("summaryBelow") == true && targets.Max() >= rows[0]) return "集計行がデータの下にありません";
			}
		}
		return null;
	}
}
