/*
 * Reads one shared workbook through ReadOpenedExcelFileSAX and checks two things: the data file's
 * text and the returned profile. The profile holds a first line, the header names, then one
 * colon-separated group per column. Other tests cover chosen columns, meta-only and header-only
 * reads, Latin-1 output, a decimal separator, and an unknown sheet.
 */
using System.Linq;
using Xunit;

public class ReadTests
{
    /// <summary>
    /// Data mixes shared and inline strings, a missing cell, and dates and times in built-in
    /// styles. Custom uses the workbook's own formats. Long has 150 rows; its first column stays
    /// empty until the last row, which also has a cell past the header's columns.
    /// </summary>
    static readonly string book = Workbooks.Build(
        ("Data", new[] {
            new[] { "Name", "'Amount", "Born", "Start" },
            new[] { "Alice", "0:12.3456789", "1:45352", "5:0.4375" },
            new[] { "'Bob", null, "1:36525", "5:0.5" },
            new[] { "Muñoz", "0:0.000015" } }),
        ("Custom", new[] {
            new[] { "Day", "Stamp", "Days" },
            new[] { "2:45352", "3:45352.4375", "4:3" } }),
        ("Long", new[] { new[] { null, "N", "M" } }.Concat(Enumerable.Repeat(new[] { null, "0:1" }, 148)).Concat(new[] { new[] { "0:3", "0:1", null, "0:2" } }).ToArray()));

    [Fact]
    public void GetSheetNamesJoinsNamesWithTabs()
    {
        Assert.Equal("Data\tCustom\tLong\r\n", new OpenExcel().GetSheetNames(book));
        // A path where no file exists gives just the line end, not an error.
        Assert.Equal("\r\n", new OpenExcel().GetSheetNames(Workbooks.TempFile(".xlsx")));
    }

    [Fact]
    public void ReadsSheetIntoDataFileWithProfile()
    {
        var read = Workbooks.Read(book, "Data");
        // 12.3456789 comes out as 12.345679, serial 45352 as 2024-03-01, and 0.4375 of a day as
        // 10:30:00. The header row is not in the data file, and Muñoz's missing cells give empty
        // fields.
        Assert.Equal("Alice\t12.345679\t2024-03-01\t10:30:00\r\nBob\t\t1999-12-31\t12:00:00\r\nMuñoz\t0.000015\t\t\r\n", read.Data);
        Assert.Equal("5:32\r\nName\tAmount\tBorn\tStart\t\r\n" +
                     "1:6:0:3:0:0:0:0:0\t2:9:6:0:0:2:0:0:0\t3:10:0:0:0:0:2:0:0\t4:8:0:0:0:0:0:2:0\t\r\n", read.Meta);
        // Cells left and right of the columns found in the first 100 rows are dropped, and the row keeps its width.
        Assert.EndsWith("1\t\r\n1\t\r\n", Workbooks.Read(book, "Long").Data);
    }

    [Fact]
    public void ReadsCustomDateStylesAsDatesAndQuotedTextStyleAsNumber()
    {
        var read = Workbooks.Read(book, "Custom");
        // The 0 "days" style reads as a plain number, since its d is inside quotes. The two custom
        // date styles give a date, and a date-time with seconds: 45352.4375 is 10:30:00 on
        // 2024-03-01.
        Assert.Equal("2024-03-01\t2024-03-01 10:30:00\t3\r\n", read.Data);
        Assert.Equal("3:30\r\nDay\tStamp\tDays\t\r\n1:10:0:0:0:0:1:0:0\t2:19:0:0:0:0:0:0:1\t3:1:0:0:0:1:0:0:0\t\r\n", read.Meta);
    }

    [Fact]
    public void ReadsChosenColumnsPaddingMissingCells()
    {
        // Columns are chosen by header name in a tab-separated list. The profile then describes
        // only those columns.
        var read = Workbooks.Read(book, "Data", "Name\tStart");
        Assert.Equal("Alice\t10:30:00\r\nBob\t12:00:00\r\nMuñoz\t\r\n", read.Data);
        Assert.Equal("5:19\r\nName\tStart\t\r\n1:6:0:3:0:0:0:0:0\t4:8:0:0:0:0:0:2:0\t\r\n", read.Meta);
    }

    [Fact]
    public void OnlyMetaWritesNoDataAndSamplesAHundredRows()
    {
        // With onlyMeta no data file is created, and the profile covers only the first hundred
        // rows, not all 150.
        var read = Workbooks.Read(book, "Long", onlyMeta: true);
        Assert.Null(read.Data);
        Assert.Equal("101:2\r\nN\tM\t\r\n1:1:0:0:0:99:0:0:0\t2:1:0:0:0:0:0:0:0\t\r\n", read.Meta);
    }

    [Fact]
    public void OnlyColumnHeaderGivesHeaders()
    {
        // With onlyHeader the profile ends after the header names, with an empty line in place of
        // the column groups.
        Assert.Equal("2:19\r\nName\tAmount\tBorn\tStart\t\r\n\r\n", Workbooks.Read(book, "Data", onlyHeader: true).Meta);
    }

    [Fact]
    public void IsAsciiWritesLatin1AndCountsItsBytes()
    {
        var read = Workbooks.Read(book, "Data", isAscii: true);
        Assert.EndsWith("Muñoz\t0.000015\t\t\r\n", read.Data);
        // In Latin-1, ñ takes one byte instead of two. Muñoz is then 5 bytes rather than 6, and
        // the first column's group changes to match.
        Assert.Contains("\t\r\n1:5:0:3:", read.Meta);
    }

    [Fact]
    public void SeparatorReplacesPointInNumbersAndDecimalCount()
    {
        var read = Workbooks.Read(book, "Data", separator: ',');
        // The comma replaces the decimal point both in the data and in the decimal count the
        // profile reports.
        Assert.StartsWith("Alice\t12,345679\t", read.Data);
        Assert.Contains("Muñoz\t0,000015\t", read.Data);
        Assert.Contains("2:9:6:0:0:2:0:0:0", read.Meta);
    }

    [Fact]
    public void UnknownSheetGivesErrorWithCellPosition()
    {
        // An error ends with the cell position in parentheses; for an unknown sheet that is A1.
        Assert.EndsWith("\n\n( A1 )", Workbooks.Read(book, "Missing").Meta);
    }
}
