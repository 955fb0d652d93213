/*
 * Exercises Program.Export end to end. Each test writes tab-separated text to a temporary file and
 * exports it into a workbook with a fixed type list and the dd/mm/yyyy date format. It then checks
 * the returned string, and what reading the workbook back gives.
 */
using System.IO;
using Xunit;

public class ExportTests
{
    /// <summary>
    /// One type letter per column of the text. The one-column exports of the second test still pass
    /// all seven letters.
    /// </summary>
    const string formats = "T\tN\tD\tD\tD\tL\tT";

    static string Export(string book, string sheet, string text)
    {
        string textFile = Workbooks.TempFile(".txt");
        File.WriteAllText(textFile, text);
        return Program.Export(textFile, book, sheet, formats, "dd/mm/yyyy");
    }

    [Fact]
    public void ExportsRowsToNewWorkbookThatReadsBack()
    {
        string book = Workbooks.TempFile(".xlsx");
        // A successful export returns "0\t". The first text line becomes the header, and each
        // later line becomes one row.
        Assert.Equal("0\t", Export(book, "Data", "Name\tAmount\tBorn\tStart\tStamp\tActive\tNote\n" +
                                                 "Alice\t12.5\t2024-03-01\t10:30:00\t2024-03-01 10:30:00\tT\tfirst\n" +
                                                 "Bob\t-3\t\t\t\tF\t\n"));
        var read = Workbooks.Read(book, "Data");
        // The logical column reads back as 1 and 0, and empty date and time fields read back
        // empty. Bob's empty last field comes back as a single space.
        Assert.Equal("Alice\t12.5\t2024-03-01\t10:30:00\t2024-03-01 10:30:00\t1\tfirst\r\nBob\t-3\t\t\t\t0\t \r\n", read.Data);
        Assert.Contains("3:10:0:0:0:0:1:0:0\t4:8:0:0:0:0:0:1:0\t5:19:0:0:0:0:0:0:1\t", read.Meta);
    }

    [Fact]
    public void ExportAddsNewSheetAndReplacesSheetOfSameName()
    {
        string book = Workbooks.Build(("First", new[] { new[] { "A" }, new[] { "1:45352" } }));
        Assert.Equal("0\t", Export(book, "Second", "Name\nold\n"));
        // Sheet names are matched without regard to case: "second" replaces "Second" instead of
        // adding a third sheet, and the sheet "First" keeps its data.
        Assert.Equal("0\t", Export(book, "second", "Name\nnew\n"));
        Assert.Equal("First\tSecond\r\n", new OpenExcel().GetSheetNames(book));
        Assert.Equal("new\r\n", Workbooks.Read(book, "Second").Data);
        Assert.Equal("2024-03-01\r\n", Workbooks.Read(book, "First").Data);
    }

    [Fact]
    public void ExportFailureGivesHResultAndMessage()
    {
        // A folder that does not exist makes the export fail, so the result starts with a number
        // and a tab instead of "0\t".
        Assert.StartsWith("-2147024893\t", Export("/missing-folder/book.xlsx", "Data", "Name\nx\n"));
    }
}
