/*
 * Snapshots a presentation's print options and the application's guide and gridline display flags
 * through late-bound calls, and writes them back later. Read fills an instance from a live
 * presentation, and Apply copies the stored values onto one. Apply throws InvalidDataException on
 * an unknown property name or a malformed range.
 */
using System.Text.Json;

namespace NorraLio.Office.Documents;

internal sealed class PowerPointSessionSettings
{
	private static readonly string[] Properties = new[] { "NumberOfCopies", "OutputType", "Collate", "PrintColorType", "HandoutOrder", "FitToPage", "FrameSlides", "PrintHiddenSlides", "PrintComments", "HighQuality" };
	public Dictionary<string, JsonElement> Values { get; set; } = new();
	public List<int[]> Ranges { get; set; } = new();
	public int RangeType { get; set; }
	public int? SectionIndex { get; set; }
	public string? SlideShowName { get; set; }
	public bool? DisplayGuides { get; set; }
	public bool? DisplayGridLines { get; set; }

	public static PowerPointSessionSettings Read(dynamic presentation)
	{
		dynamic options = presentation.PrintOptions;
		var value = new PowerPointSessionSettings { RangeType = (int)options.RangeType };
		foreach (var p in Properties) value.Values[p] = JsonSerializer.SerializeToElement(NativeOffice.Get(options, p));
		// The ranges collection is 1-based, so the loop runs from 1 to Count inclusive.
		for (int i = 1; i <= (int)options.Ranges.Count; i++) value.Ranges.Add(new[] { (int)options.Ranges[i].Start, (int)options.Ranges[i].End });
		if (value.RangeType is 0 or 6) value.SectionIndex = (int)options.sectionIndex;
		if (value.RangeType == 5) value.SlideShowName = (string?)options.SlideShowName;
		var application = presentation.Application;
		// Any nonzero flag reads as true.
		value.DisplayGuides = Convert.ToInt32(application.DisplayGuides) != 0;
		value.DisplayGridLines = Convert.ToInt32(application.DisplayGridLines) != 0;
		return value;
	}

	public void Apply(dynamic presentation)
	{
		dynamic options = presentation.PrintOptions;
		foreach (var (name, value) in Values)
		{
			if (!Properties.Contains(name, StringComparer.Ordinal)) throw new InvalidDataException("未対応の印刷設定です。");
			NativeOffice.Set(options, name, NativeOffice.Value(value));
		}
		// Existing ranges are cleared first, so the stored list replaces them, and an empty list
		// leaves none.
		options.Ranges.ClearAll();
		foreach (var r in Ranges)
		{
			// Each range must be a pair whose start is at least 1 and whose end is not before its
			// start; {3,2} throws.
			if (r.Length != 2 || r[0] < 1 || r[1] < r[0]) throw new InvalidDataException("保存した印刷範囲が不正です。");
			options.Ranges.Add(r[0], r[1]);
		}
		// A RangeType of 0 is written only when a section index is stored, and is then sent as 6;
		// RangeType 0 with SectionIndex 2 sets 6, then index 2.
		if (RangeType != 0 || SectionIndex is not null) options.RangeType = RangeType == 0 ? 6 : RangeType;
		if (SectionIndex is { } s) options.sectionIndex = s;
		if (SlideShowName is not null) options.SlideShowName = SlideShowName;
		dynamic application = presentation.Application;
		// True is written as -1 and false as 0, which Read's nonzero test maps back.
		if (DisplayGuides is { } guides) application.DisplayGuides = guides ? -1 : 0;
		if (DisplayGridLines is { } grid) application.DisplayGridLines = grid ? -1 : 0;
	}
}
