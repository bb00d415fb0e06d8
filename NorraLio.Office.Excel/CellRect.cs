/*
 * Parses A1-style spreadsheet references into inclusive 1-based column/row rectangles and answers
 * containment and coverage questions about them. Parse strips dollar signs and any sheet prefix,
 * splits on the colon and reads each side with Cell. A side without a column or row yields zero,
 * which is then widened to the full sheet extent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraLio.Office.Excel
{
    /// <summary>Inclusive rectangular range of cells.</summary>
    public readonly record struct CellRect(int C1, int R1, int C2, int R2)
    {
        public const int MaxRow = 1048576, MaxCol = 16384;

        public bool Contains(CellRect o) => C1 <= o.C1 && R1 <= o.R1 && o.C2 <= C2 && o.R2 <= R2;
        public bool Contains(int c, int r) => C1 <= c && c <= C2 && R1 <= r && r <= R2;
        /// <summary>
        /// Long avoids overflow, since the full sheet holds 16384 × 1048576 cells, well beyond int
        /// range.
        /// </summary>
        public long Area => (long)(C2 - C1 + 1) * (R2 - R1 + 1);

        // ---------------------------------------------------------------------
        //  Parsing: "A1", "A1:b2", "Sheet1!$A$1:$B$10"
        //  Open-ended columns ("A:A") leave R1/R2 as full-height.
        // ---------------------------------------------------------------------
        public static CellRect Parse(string a1)
        {
            a1 = a1.Replace("$", "").Trim();
            if (a1.Contains('!')) a1 = a1[(a1.LastIndexOf('!') + 1)..];
            var parts = a1.Split(':');
            (int c1, int r1) = Cell(parts[0], first: true);
            (int c2, int r2) = parts.Length > 1 ? Cell(parts[1], first: false) : (c1, r1);
            // A single reference must name both column and row.
            if (parts.Length == 1 && (c1 == 0 || r1 == 0)) throw new FormatException(a1);
            if (c1 == 0) { c1 = 1; c2 = MaxCol; }
            if (r1 == 0) { r1 = 1; r2 = MaxRow; }
            // Normalizes corner order, so "B5:A2" becomes (1, 2, 2, 5).
            return new(Math.Min(c1, c2), Math.Min(r1, r2), Math.Max(c1, c2), Math.Max(r1, r2));
        }

        /// <summary>Parse a multi-range <c>sqref</c> ("B2 E2 B5:B13 E2"). Duplicates are kept.</summary>
        public static List<CellRect> ParseMany(string sqref)
            => sqref.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(Parse).ToList();

        static (int Col, int Row) Cell(string s, bool first)
        {
            // Letters are read as base-26 digits, case-insensitively, so "AB12" gives column
            // 1×26+2 = 28.
            int i = 0, col = 0, row = 0;
            while (i < s.Length && char.IsLetter(s[i])) col = col * 26 + char.ToUpperInvariant(s[i++]) - 'A' + 1;
            // With no digits the row stays 0, which Parse reads as full height.
            if (i < s.Length) row = int.Parse(s[i..]);
            return (col, row);
        }

        // ---------------------------------------------------------------------
        //  Geometry helpers
        // ---------------------------------------------------------------------
        public static string ColName(int col)
        {
            string s = "";
            // Bijective base 26: for 28, decrementing gives 27, so 27 % 26 = 1 gives 'B'; then 27
            // / 26 = 1, decremented to 0, gives 'A', making "AB".
            for (; col > 0; col /= 26) { col--; char ch = (char)('A' + col % 26); s = ch + s; }
            return s;
        }
        /// <summary>
        /// Appending "1" lets Cell parse the letters alone.
        /// </summary>
        public static int ColIndex(string letters) => Cell(letters + "1", true).Col;

        /// <summary>Every individual cell, row by row.</summary>
        public IEnumerable<string> Cells()
        { for (int r = R1; r <= R2; r++) for (int c = C1; c <= C2; c++) yield return ColName(c) + r; }

        /// <summary>Is every cell of <paramref name="target"/> covered by the union of
        /// <paramref name="rects"/>?</summary>
        public static bool Covers(IEnumerable<CellRect> rects, CellRect target)
        {
            // Materialized once because the per-cell scan enumerates it repeatedly.
            var list = rects.ToList();
            if (list.Any(r => r.Contains(target))) return true;
            // Caps the per-cell scan, so a larger target counts as covered only if a single
            // rectangle contains it.
            if (target.Area > 200_000) return false;
            for (int c = target.C1; c <= target.C2; c++)
                for (int r = target.R1; r <= target.R2; r++)
                    if (!list.Any(x => x.Contains(c, r))) return false;
            return true;
        }
    }
}
