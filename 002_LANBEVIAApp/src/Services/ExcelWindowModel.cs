/*
 * Models a rectangle of at most 24 by 8 worksheet cells and converts between A1-style references
 * and one-based row and column numbers. At and Move build windows from a top-left reference and
 * clip the size at the sheet edge. ExcelEditorWindow pairs such a range with its source workbook,
 * sheets and loaded cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANBEVIA.App.Services;

public sealed record ExcelWindowRange(int StartRow = 1, int StartColumn = 1, int RowCount = 24, int ColumnCount = 8)
{
    public const int LastRow = 1_048_576, LastColumn = 16_384;
    public void Validate()
    {
        // The window must end on or before the last row and column, and the subtraction form
        // avoids overflow. For example, StartRow 1_048_560 with RowCount 24 needs 1_048_560 <=
        // 1_048_553, so it throws.
        if (StartRow < 1 || StartColumn < 1 || RowCount is < 1 or > 24 || ColumnCount is < 1 or > 8
            || StartRow > LastRow - RowCount + 1 || StartColumn > LastColumn - ColumnCount + 1)
            throw new ArgumentOutOfRangeException(nameof(StartRow), "Invalid Excel window.");
    }
    public static ExcelWindowRange At(string reference)
    {
        var (row, column) = Address(reference);
        // Near the edge the size shrinks: "A1048570" gives RowCount min(24, 7) = 7.
        return new(row, column, Math.Min(24, LastRow - row + 1), Math.Min(8, LastColumn - column + 1));
    }
    /// <summary>
    /// Offsets are added as long and clamped, so large moves cannot overflow. The result goes back
    /// through Reference and At, so the size resets to the largest that fits instead of being kept.
    /// </summary>
    public ExcelWindowRange Move(int rows, int columns) =>
        At(Reference((int)Math.Clamp((long)StartRow + rows, 1, LastRow), (int)Math.Clamp((long)StartColumn + columns, 1, LastColumn)));

    public bool Contains(string reference)
    {
        Validate();
        var (row, column) = Address(reference);
        return row >= StartRow && row < StartRow + RowCount && column >= StartColumn && column < StartColumn + ColumnCount;
    }

    public static (int Row, int Column) Address(string reference)
    {
        if (string.IsNullOrEmpty(reference)) throw new ArgumentException("Invalid cell address.", nameof(reference));
        int i = 0, column = 0;
        // Letters accumulate as bijective base 26, case-insensitively: "AB" gives 1, then 1*26 + 2
        // = 28. The check inside the loop throws before the value can overflow.
        while (i < reference.Length && char.ToUpperInvariant(reference[i]) is >= 'A' and <= 'Z')
            if ((column = (column * 26) + char.ToUpperInvariant(reference[i++]) - 'A' + 1) > LastColumn)
                throw new ArgumentException("Invalid cell address.", nameof(reference));
        var digits = reference.AsSpan(i);
        // The row part must be plain digits with no leading zero, sign or spaces, so "A01" and "A"
        // are rejected.
        if (column == 0 || digits.IsEmpty || digits[0] == '0' || digits.ContainsAnyExceptInRange('0', '9')
            || !int.TryParse(digits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var row)
            || row is < 1 or > LastRow) throw new ArgumentException("Invalid cell address.", nameof(reference));
        return (row, column);
    }
    public static string Reference(int row, int column)
    {
        if (row is < 1 or > LastRow || column is < 1 or > LastColumn) throw new ArgumentOutOfRangeException(nameof(row));
        string letters = "";
        // Decrementing before each digit handles the missing zero: 28 becomes 27, and 27 % 26 = 1
        // gives 'B'; then 27 / 26 = 1 becomes 0, giving 'A', so the result is "AB".
        for (; column > 0; column /= 26) { column--; letters = (char)('A' + (column % 26)) + letters; }
        return letters + row.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

public sealed record ExcelSheetIdentity(string RelationshipId, uint SheetId, string Name);
public sealed record ExcelWindowCell(string Reference, string Text, string Formula, string SourceXml, bool CanEdit);

public sealed record ExcelEditorWindow(
    string SourcePath,
    string SourceHash,
    ExcelSheetIdentity Sheet,
    IReadOnlyList<ExcelSheetIdentity> Sheets,
    ExcelWindowRange Range,
    IReadOnlyList<ExcelWindowCell> Cells)
{
    /// <summary>
    /// Single throws unless exactly one loaded cell matches, ignoring case, so Cells must hold each
    /// in-range reference once.
    /// </summary>
    public ExcelWindowCell Cell(string reference) =>
        !Range.Contains(reference) ? throw new ArgumentException("Cell is outside the window.", nameof(reference))
        : Cells.Single(c => string.Equals(c.Reference, reference, StringComparison.OrdinalIgnoreCase));
}
