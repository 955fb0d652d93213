/*
 * Unit tests for the helpers used by reading and exporting: cell-reference arithmetic, line
 * reading from bytes, date-format detection, the date check on a cell without a value, loading the
 * Open XML library, and the log.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using OpenExcelNS;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class HelperTests
{
    [Fact]
    public void CellHelperConvertsReferences()
    {
        // Column numbers count from 1, so AB is 28. Index 0 gives an empty name, and a full
        // reference such as B3 is accepted where a column name is expected.
        Assert.Equal(12, CellHelper.GetCellReferenceRow("AB12"));
        Assert.Equal("AB", CellHelper.GetColumnName("AB12"));
        Assert.Equal(28, CellHelper.GetColumnIndexFromName("AB"));
        Assert.Equal(2, CellHelper.GetColumnIndexFromName("B3"));
        Assert.Equal("AB", CellHelper.ColumnIndexToColumnLetter(28));
        Assert.Equal("Z", CellHelper.ColumnIndexToColumnLetter(26));
        Assert.Equal("", CellHelper.ColumnIndexToColumnLetter(0));
    }

    [Fact]
    public void ReadLineDropsCarriageReturnsAndGivesNullAtTheEnd()
    {
        BinaryReader reader = new BinaryReader(new MemoryStream(Encoding.UTF8.GetBytes("añ\r\n\r\nb")));
        // The buffer is passed by ref and holds one byte. Lines longer than that, including the
        // two-byte ñ, must still come back whole.
        byte[] characters = new byte[1];
        Assert.Equal("añ", reader.ReadLine(ref characters));
        // An empty line between two CRLFs gives "" rather than null. Only the end of the stream
        // gives null, and the last line needs no line end.
        Assert.Equal("", reader.ReadLine(ref characters));
        Assert.Equal("b", reader.ReadLine(ref characters));
        Assert.Null(reader.ReadLine(ref characters));
    }

    [Fact]
    public void FormatReaderFindsDateAndTimeCodesOutsideLiteralParts()
    {
        string[] dates = { "yyyy-mm-dd", "dd/mm/yyyy hh:mm", "[$-409]mmmm d, yyyy", "[h]:mm:ss", "[ss]" };
        // In "0\\d", "_(0_)" and "0*s", the d and s follow an escape, padding or fill character,
        // so none of these count as dates.
        string[] others = { "0.00", "#,##0 \"days\"", "[Red]0.00", "0.00E+00", "General", "0\\d", "_(0_)", "0*s" };
        Assert.All(dates, format => Assert.True(new FormatReader() { FormatString = format }.IsDateFormatString(), format));
        Assert.All(others, format => Assert.False(new FormatReader() { FormatString = format }.IsDateFormatString(), format));
    }

    [Fact]
    public void BlankStyledCellIsNoDate()
    {
        // A cell that has a style but no value is not taken as a date.
        Assert.False(DateTimeFormatHelper.IsDateTimeCell(new Cell() { StyleIndex = 1 }, CultureInfo.InvariantCulture.NumberFormat));
    }

    [Fact]
    public void TestDLLExistsLoadsOpenXml()
    {
        new OpenExcel().TestDLLExists();
    }

    [Fact]
    public void LogItAppendsLine()
    {
        OpenExcel.log_it("first");
        OpenExcel.log_it("second");
        // The log path is fixed and the file may hold lines from earlier runs, so only its last
        // two lines are compared.
        string[] lines = File.ReadAllLines(@"c:\temp\openexcel_log.txt");
        Assert.Equal(new[] { "first", "second" }, lines.Skip(lines.Length - 2));
    }
}
