/*
 * Helpers shared by the test classes. They make temporary paths, read a sheet the way the calling
 * program does, and build workbooks from a compact cell notation with a fixed stylesheet. Build
 * writes one shared string table, then one worksheet part per sheet in the given order, with sheet
 * ids from 1. The assembly attribute runs all tests one after another, so no two tests write the
 * shared log at the same time.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds small workbooks as a spreadsheet application writes them. A cell is "text" for a shared
/// string, "'text" for an inline string, "style:number" for a number in that cell format, or null
/// for no cell. Cell formats: 0 General, 1 built-in date (14), 2 dd/mm/yyyy, 3 dd/mm/yyyy hh:mm,
/// 4 0 "days", 5 built-in time (21).
/// </summary>
static class Workbooks
{
    public static string TempFile(string extension)
    {
        // A GUID name makes every path unique. No file is created here.
        return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
    }

    /// <summary>
    /// Reads a sheet as the calling program does: the returned profile, and the data file's text or
    /// null when none was written.
    /// </summary>
    public static (string Meta, string Data) Read(string book, string sheet, string fields = "", char separator = '\0', bool isAscii = false, bool onlyMeta = false, bool onlyHeader = false)
    {
        string fil = TempFile(".fil");
        string meta = new OpenExcel().ReadOpenedExcelFileSAX(book, sheet, fil, fields, separator, isAscii, onlyMeta, onlyHeader);
        // The text is decoded as iso-8859-1 when isAscii is set and as UTF-8 otherwise, or ñ would
        // read back wrong. A data file that was never written gives null.
        return (meta, File.Exists(fil) ? File.ReadAllText(fil, isAscii ? Encoding.GetEncoding("iso-8859-1") : Encoding.UTF8) : null);
    }

    public static string Build(params (string Name, string[][] Rows)[] sheets)
    {
        string path = TempFile(".xlsx");
        using (SpreadsheetDocument document = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
        {
            WorkbookPart workbookPart = document.AddWorkbookPart();
            workbookPart.Workbook = new Workbook(new Sheets());
            // Each cell format's position in this list is the style number used in the notation.
            // For example, style 2 points at custom format 164, dd/mm/yyyy.
            workbookPart.AddNewPart<WorkbookStylesPart>().Stylesheet = new Stylesheet(
                new NumberingFormats(
                    new NumberingFormat() { NumberFormatId = 164, FormatCode = "dd/mm/yyyy" },
                    new NumberingFormat() { NumberFormatId = 165, FormatCode = "dd/mm/yyyy hh:mm" },
                    new NumberingFormat() { NumberFormatId = 166, FormatCode = "0 \"days\"" }),
                new Fonts(new Font()), new Fills(new Fill()), new Borders(new Border()),
                new CellFormats(new uint[] { 0, 14, 164, 165, 166, 21 }.Select(id => new CellFormat() { NumberFormatId = id })));
            // A shared-string cell stores the count of strings before its own is appended. The
            // first text is 0, the next 1, and so on.
            SharedStringTable sharedStrings = workbookPart.AddNewPart<SharedStringTablePart>().SharedStringTable = new SharedStringTable();

            uint sheetId = 1;
            foreach (var sheet in sheets)
            {
                SheetData sheetData = new SheetData();
                for (int r = 0; r < sheet.Rows.Length; r++)
                {
                    // Rows are numbered from 1, in the order given.
                    Row row = sheetData.AppendChild(new Row() { RowIndex = (uint)r + 1 });
                    for (int c = 0; c < sheet.Rows[r].Length; c++)
                    {
                        string value = sheet.Rows[r][c];
                        // A null leaves a gap without shifting later cells, because each cell's
                        // letter comes from its position c.
                        if (value == null)
                            continue;
                        // 'A' + c gives a single letter, so only columns A to Z can be built.
                        Cell cell = row.AppendChild(new Cell() { CellReference = (char)('A' + c) + (r + 1).ToString() });
                        // A leading apostrophe marks an inline string. The apostrophe itself is
                        // not stored.
                        if (value.StartsWith("'"))
                        {
                            cell.DataType = CellValues.InlineString;
                            cell.InlineString = new InlineString(new Text(value.Substring(1)));
                        }
                        else if (char.IsDigit(value[0]))
                        {
                            // A count of 2 splits only at the first colon, so everything after it
                            // is the number. With no DataType set, the cell is numeric.
                            string[] styleAndNumber = value.Split(new[] { ':' }, 2);
                            cell.StyleIndex = uint.Parse(styleAndNumber[0]);
                            cell.CellValue = new CellValue(styleAndNumber[1]);
                        }
                        else
                        {
                            // Any other value becomes a shared string. Text that starts with a
                            // digit would be taken as style:number instead.
                            cell.DataType = CellValues.SharedString;
                            cell.CellValue = new CellValue(sharedStrings.ChildElements.Count.ToString());
                            sharedStrings.AppendChild(new SharedStringItem(new Text(value)));
                        }
                    }
                }
                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                worksheetPart.Worksheet = new Worksheet(sheetData);
                // The relationship id ties the sheet entry to its worksheet part. Ids run 1, 2, 3
                // in the order the sheets are given.
                workbookPart.Workbook.Sheets.AppendChild(new Sheet() { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = sheetId++, Name = sheet.Name });
            }
        }
        return path;
    }
}
