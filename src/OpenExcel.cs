/*
 * Converts between .xlsx worksheets and tab-separated text. ReadOpenedExcelFileSAX makes two
 * streaming passes over one sheet. The first pass finds the column range used in the first 100
 * rows. The second pass, ProcessXLSX, turns row 1 into header names and writes later rows as
 * tab-separated lines ending in CRLF, while per-column statistics build up in instance fields that
 * GetCellMetaData returns as text. ExportOpenXMLExcel goes the other way: it opens or creates a
 * workbook and adds or rewrites a sheet, and WriteOutXml reads the lines from a named
 * memory-mapped file in blocks, taking turns with another process through two named events. Cursor
 * and statistic fields are never reset, so their values carry over if an instance is reused.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Security.Policy;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Globalization;
using OpenExcelNS;

public class OpenExcel
{
    /// <summary>
    /// Caps the column-range scan at the first 100 rows; in only_meta mode ProcessXLSX also returns
    /// once row_idx passes it, that is, after 100 rows.
    /// </summary>
    private readonly int maxRowCount = 100;
    /// <summary>
    /// Byte count of the current value in the encoding from GetEncoding, not its character count;
    /// padded columns count as 1.
    /// </summary>
    private int cell_len;
    private Cell currentCell;
    /// <summary>
    /// Last in-range cell of the current row; CountSkippedColumns measures gaps from it, and it is
    /// cleared after each row.
    /// </summary>
    private Cell prevCell;
    /// <summary>
    /// Set when a header position is inserted into sheetFieldMap twice; GetCellIndex then always
    /// answers with cell_inc_idx.
    /// </summary>
    private bool duplicateSheetFieldMapKey = false;
    /// <summary>
    /// Largest row_col_len seen over all rows: the sum of one row's value byte counts, with
    /// separators excluded.
    /// </summary>
    private int max_col_reclen;
    private int row_col_len;
    /// <summary>
    /// Chooses ISO-8859-1 instead of UTF-8, both for the written text and for every byte count.
    /// </summary>
    private bool is_ascii = false;
    /// <summary>
    /// Statistics only: no output file is opened, ProcessXLSX gets a null writer, and reading stops
    /// after maxRowCount rows.
    /// </summary>
    private bool only_meta = false;
    /// <summary>
    /// Reads row 1 only and treats every column as selected, so all header names land in
    /// header_text.
    /// </summary>
    private bool only_column_header = false;
    /// <summary>
    /// Decimal separator used to format numbers for output and to count their decimals; it is the
    /// invariant '.' unless a separator is passed in.
    /// </summary>
    private NumberFormatInfo numberFormat = new NumberFormatInfo();

    /// <summary>
    /// Named events shared with the process that fills the memory-mapped file; WriteOutXml opens
    /// them, and they are closed when an export fails.
    /// </summary>
    EventWaitHandle eventThreadReadDone;
    EventWaitHandle eventMainWriteDone;

    /// <summary>
    /// One entry per column position, keyed by CellMeta.idx (the cell_inc_idx value), created at
    /// the first data cell of that position.
    /// </summary>
    private List<CellMeta> allCellsMeta = new List<CellMeta>();

    /// <summary>
    /// Kind of the current value as set by ExtractCellInfo and ProcessNumChar; UpdateCellMeta adds
    /// one to the counter for that letter.
    /// </summary>
    private char cell_type = 'U';
    private string cell_value = String.Empty;

    /// <summary>
    /// Holds one cell's output at a time: the separating tab, if any, plus the value.
    /// </summary>
    private StringBuilder cell_text = new StringBuilder(524288);
    /// <summary>
    /// Header names of the selected columns, each followed by a tab; GetCellMetaData returns them
    /// as its second line.
    /// </summary>
    private StringBuilder header_text = new StringBuilder(524288);

    /// <summary>
    /// cell_idx is the 1-based sheet column from the cell reference (A=1); cell_inc_idx counts
    /// positions from the first column of the range, padding included. With the range starting at
    /// B, cell C has cell_idx 3 and cell_inc_idx 2.
    /// </summary>
    private int cell_idx = 1;
    private int cell_inc_idx = 1;
    /// <summary>
    /// Counts Row elements read, starting at 1; row 1 is the header row and is never written to the
    /// output file.
    /// </summary>
    private int row_idx = 1;

    /// <summary>
    /// One Row element reused as the start tag of every exported row.
    /// </summary>
    Row WriterRow = new Row();

    /// <summary>
    /// Header names from the tab-separated request list, mapped to their sequence numbers; an empty
    /// map selects every column unless only_column_header is on.
    /// </summary>
    Dictionary<string, int> requestedFieldMap = new Dictionary<string, int>();

    /// <summary>
    /// Column position to header name, filled from row 1 and read through IsSelectedColumn for
    /// later rows.
    /// </summary>
    Dictionary<int, string> sheetFieldMap = new Dictionary<int, string>();

    /// <summary>
    /// Returns how many columns lie between this cell and the previous in-range cell of the row,
    /// or, for the row's first cell, between it and the range's first column. A previous cell in C
    /// and a current cell in F give 6 - 3 - 1 = 2; a range from A whose row starts at C gives 3 - 1
    /// = 2.
    /// </summary>
    private int CountSkippedColumns(int firstColumnIndex)
    {
        if (prevCell != null && prevCell.CellReference != null)
        {
            int prevCellIndex = CellHelper.GetColumnIndexFromName(prevCell.CellReference.Value);
            return cell_idx - prevCellIndex - 1;
        }
        else
        {
            return cell_idx - firstColumnIndex;
        }
    }

    /// <summary>
    /// Writes a lone tab for a padded column in data rows. At the start of a row these tabs stand
    /// in for the separators after the missing columns: with range A to C and only C present, the
    /// line reads tab, tab, value, because C itself is still the first cell and adds no tab.
    /// </summary>
    private void UpdateSkipCellValue(BinaryWriter bw)
    {
        if (row_idx > 1)
        {
            bw.Write(GetEncoding().GetBytes("\t"));
        }
    }

    /// <summary>
    /// Records a missing column as a 'Z' value of width 1 whose text is a space, so in row 1 it
    /// receives a generated header name; then it advances the position counter.
    /// </summary>
    private void UpdateSkipCellMeta()
    {
        cell_len = 1;
        cell_type = 'Z';
        cell_value = " ";
        UpdateCellMeta(true);
        cell_inc_idx++;
    }

    /// <summary>
    /// A column is selected when no list was requested and only_column_header is off, or when its
    /// row-1 header name is in requestedFieldMap. With only_column_header on and an empty list this
    /// returns false, so callers also test only_column_header.
    /// </summary>
    private bool IsSelectedColumn(int idx)
    {
        if (only_column_header == false && requestedFieldMap.Count() == 0)
        {
            return true;
        }
        string columnHeader;
        if (sheetFieldMap.TryGetValue(idx, out columnHeader) && requestedFieldMap.ContainsKey(columnHeader))
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Splits the list on tabs and skips empty entries. A repeated name keeps its first sequence
    /// number but still advances the count, so the names A, B, A give A=1 and B=2.
    /// </summary>
    private void FillRequestedFieldMap(ref string requested_field_list)
    {
        string delimiter = "\t";
        string[] requestedFieldList = requested_field_list.Split(delimiter.ToCharArray());
        int curSequence = 1;
        foreach (string column in requestedFieldList)
        {
            if (column.Length > 0)
            {
                if (!requestedFieldMap.ContainsKey(column))
                {
                    requestedFieldMap.Add(column, curSequence);
                }
                curSequence++;
            }
        }
    }

    /// <summary>
    /// Pads the columns missing before the current cell: a tab in data rows when the padded
    /// position is selected, and a 'Z' statistic in every row. Returns the first column index
    /// unchanged.
    /// </summary>
    private int PrependCellPad(int firstColumnIndex, ref BinaryWriter bw)
    {
        int headCellPad = CountSkippedColumns(firstColumnIndex);
        for (int i =  0; i < headCellPad; i++)
        {
            if (only_meta == false && row_idx > 1 && IsSelectedColumn(GetCellIndex()))
            {
                UpdateSkipCellValue(bw);
            }
            UpdateSkipCellMeta();
        }
        return firstColumnIndex; //first column index
    }

    /// <summary>
    /// cell_idx was advanced past the last cell handled, so it is stepped back first. With the last
    /// cell in C (3) and the range ending at E (5), two trailing pads follow.
    /// </summary>
    private int PostpendCellPad(int lastColumnIndex, ref BinaryWriter bw)
    {
        cell_idx--;
        int tailCellPad = lastColumnIndex - cell_idx;
        while (tailCellPad > 0)
        {
            if (only_meta == false && row_idx > 1 && IsSelectedColumn(GetCellIndex()))
            {
                UpdateSkipCellValue(bw);
            }
            UpdateSkipCellMeta();
            tailCellPad--;
        }
        return lastColumnIndex;
    }

    /// <summary>
    /// Walks the sheet row by row and writes selected data rows as tab-separated lines. Row 1 is
    /// not written; it fills sheetFieldMap and header_text. Every visited column also updates its
    /// statistics.
    /// </summary>
    private void ProcessXLSX(OpenXmlReader reader, BinaryWriter bw, WorkbookPart workbookPart, OpenXmlElement[] sharedStringArray, int firstColumnIndex, int lastColumnIndex)
    {
        while (reader.Read())
        {
            if (reader.ElementType == typeof(Row))
            {
                reader.ReadFirstChild();
                // Each row restarts the column counter at 1 and the row's byte total at 0.
                cell_idx = 1;

                row_col_len = 0;

                bool first_cell = true;

                do
                {
                    if (reader.ElementType == typeof(Cell))
                    {
                        currentCell = (Cell)reader.LoadCurrentElement();
                        // Remembered so that an ignored cell can put the counter back.
                        int nextColumnIndex = cell_idx;
                        if (currentCell.CellReference != null)
                        {
                            cell_idx = CellHelper.GetColumnIndexFromName(currentCell.CellReference.Value);
                        } else
                        {
                            // A cell without a reference is treated as column A.
                            cell_idx = 1;
                        }
                        // Cells outside the column range found by the scan are ignored. This keeps
                        // every row the same width.
                        if (cell_idx >= firstColumnIndex && cell_idx <= lastColumnIndex)
                        {
			    // Padding goes first, so the columns missing before this cell are written and
			    // counted in order.
			    firstColumnIndex = PrependCellPad(firstColumnIndex, ref bw);

                            // Row 1 and only_column_header take every in-range cell, while data
                            // rows take only selected columns. Unselected cells still reach
                            // UpdateCellMeta below, which ignores them.
                            if (only_column_header || row_idx == 1 || (row_idx > 1 && IsSelectedColumn(GetCellIndex()) == true))
                            {

                                // The first written cell gets no leading tab, because any leading
                                // padding tabs already separate it.
                                if (only_meta == false && first_cell == false)
                                {
                                    cell_text.Append("\t");
                                }

                                ExtractCellInfo(workbookPart, sharedStringArray);

                                if (only_meta == false)
                                {
                                    cell_text.Append(cell_value);

                                    OutputCellWrite(bw);
                                }
                                else
                                {
                                    // Meta mode only measures the value.
                                    OutputCell();
                                }

                                first_cell = false;

                            }

                            // Called for every in-range cell: in row 1 it records the header name,
                            // and in later rows it updates the column statistics.
                            UpdateCellMeta(true);

                            // Both counters move on, so the next gap and position are measured
                            // from this cell.
                            cell_idx++;
                            cell_inc_idx++;

                            if (only_meta == false)
                            {
                                // cell_text holds only the current cell's text, separator included.
                                // It is cleared so the next cell's bytes are not written again.
                                cell_text.Clear();
                            }

                            prevCell = currentCell;
                        }
                        else
                        {
                            // An ignored cell leaves the column position as it was, so the row
                            // still gets its trailing padding.
                            cell_idx = nextColumnIndex;
                        }
                    }
                    else if (reader.ElementType == typeof(Row))
                    {
                        break;
                    }

                } while (reader.ReadNextSibling());

                // Pads the row out to the last column of the range, so each data line has the same
                // number of fields.
                lastColumnIndex = PostpendCellPad(lastColumnIndex, ref bw);

                // The header row produces no line in the output file.
                if (only_meta == false && row_idx > 1)
                {
                    bw.Write(GetEncoding().GetBytes("\r\n"));
                }

                if (row_col_len > max_col_reclen)
                {
                    max_col_reclen = row_col_len;
                }

                row_idx++;

                // Meta mode stops after maxRowCount rows and header mode after the header row;
                // both return before the per-row reset below.
                if ((row_idx > maxRowCount && only_meta == true) || (row_idx > 1 && only_column_header == true))
                {
                    return;
                }

		// These are reset per row so CountSkippedColumns measures gaps from the row's first column.
		prevCell = null;
		cell_inc_idx = 1;

            }
        }
    }

    /// <summary>
    /// Reads one sheet into a tab-separated file and returns its statistics text, or the error
    /// message followed by the failing column and row.
    /// </summary>
    public string ReadOpenedExcelFileSAX(string excel_filename, string sheetname, string fil_filename,
                                         string requested_field_list, char point_separator, bool isAscii,
                                         bool onlyMeta, bool onlyColumnHeader)
    {
        is_ascii = isAscii;
        only_meta = onlyMeta;
        only_column_header = onlyColumnHeader;

        try
        {

            // Filled before reading so IsSelectedColumn works from the first data row.
            FillRequestedFieldMap(ref requested_field_list);

            int firstRowIndex = 0;

            // Starts above the largest sheet column index, 16384, so the first referenced cell
            // lowers it; lastColumnIndex starts at -1 for the same reason. If no cell carries a
            // reference, the range stays empty and the second pass takes no cells.
            int firstColumnIndex = 16385;

            int lastColumnIndex = -1;

            // First pass: only the column range is wanted, over at most maxRowCount rows, so
            // columns used only after that are ignored later. The shared read-write access lets a
            // workbook that is open elsewhere still be read.
            using (FileStream excel_stream = new FileStream(excel_filename, FileMode.Open,FileAccess.Read, FileShare.ReadWrite))
            {
                using (SpreadsheetDocument xlWorkbook = SpreadsheetDocument.Open(excel_stream, false))
                {
                    var workbookPart = xlWorkbook.WorkbookPart;

                    using (OpenXmlReader reader = OpenXmlReader.Create(GetWorkSheetPartFromSheetName(workbookPart, sheetname)))
                    {
                        while (reader.Read())
                        {
                            if (reader.ElementType == typeof(Row))
                            {
                                reader.ReadFirstChild();

                                do
                                {
                                    if (reader.ElementType == typeof(Cell))
                                    {
                                        currentCell = (Cell)reader.LoadCurrentElement();
                                        if (currentCell.CellReference != null)
                                        {
                                            int currentIndex = CellHelper.GetColumnIndexFromName(currentCell.CellReference.Value);

                                            if (currentIndex < firstColumnIndex)
                                            {
                                                firstColumnIndex = currentIndex;
                                            }

                                            if (currentIndex > lastColumnIndex)
                                            {
                                                lastColumnIndex = currentIndex;
                                            }
                                        }
                                    }
                                    else if (reader.ElementType == typeof(Row))
                                    {
                                        break;
                                    }
                                } while (reader.ReadNextSibling());
                                // Counts rows, not cells; the scan stops at maxRowCount.
                                firstRowIndex++;
                                if (firstRowIndex == maxRowCount)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }


            // Process per file for sax implementation in sheet.xml as each worksheet is constructed of rows and cells only
            using (FileStream excel_stream = new FileStream(excel_filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The second pass opens the document afresh, since the first reader stopped
                // partway.
                using (SpreadsheetDocument xlWorkbook = SpreadsheetDocument.Open(excel_stream, false))
                {
                    var workbookPart = xlWorkbook.WorkbookPart;
                    var workSheetPart = GetWorkSheetPartFromSheetName(workbookPart, sheetname);

                    // Date styles must be known before ExtractCellInfo asks DateTimeFormatHelper
                    // about any cell.
                    DateTimeFormatHelper.SetupDateTimeFormats(workbookPart);

                    numberFormat.NumberDecimalSeparator = CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator;
                    // A zero character means no separator was given; any other character replaces
                    // the invariant '.' in number output.
                    if (point_separator != 0)
                    {
                        numberFormat.NumberDecimalSeparator = point_separator.ToString();
                    }

                    using (OpenXmlReader reader = OpenXmlReader.Create(workSheetPart))
                    {

                        // The shared string table is copied to an array once, so each
                        // shared-string cell becomes an index lookup; without such a part the
                        // array stays null.
                        var sharedStringTablePart = workbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
                        OpenXmlElement[] sharedStringArray = null;

                        if (sharedStringTablePart != null)
                        {
                            sharedStringArray = sharedStringTablePart.SharedStringTable.ToArray();
                        }

                        // The output file is created or truncated only when values are written. In
                        // meta mode ProcessXLSX gets a null writer, and each write in it is
                        // guarded by only_meta.
                        if (only_meta == false)
                        {
                            using (BinaryWriter bw = new BinaryWriter(File.Open(fil_filename, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite)))
                            {
                                ProcessXLSX(reader, bw, workbookPart, sharedStringArray, firstColumnIndex, lastColumnIndex) ;
                            }
                        }
                        else
                        {
                            ProcessXLSX(reader, null, workbookPart, sharedStringArray, firstColumnIndex, lastColumnIndex);
                        }
                    }
                }

                // Statistics are built after the writer has been closed; when no rows were read,
                // the output file is deleted.
                return GetCellMetaData(fil_filename);
            }
        }
        catch (Exception e)
        {
            // The position counters still point at the cell being read, so the message ends with
            // its column letters and the row counter; cell_idx 3 and row_idx 5 give '( C5 )'.
            string err = e.Message + "\n\n";
            if (cell_idx > 0)
            {
                err += "( " + CellHelper.ColumnIndexToColumnLetter(cell_idx);
            }
            if (row_idx > 0)
            {
                err += row_idx.ToString() + " )";
            }
            return err;
        }

    }

    /// <summary>
    /// Returns the workbook's sheet names in workbook order, joined by tabs and ended by CRLF. A
    /// missing file gives just CRLF, and a failure gives the exception message.
    /// </summary>
    public string GetSheetNames(string excel_filename)
    {

        if (!File.Exists(excel_filename))
        {
            return "\r\n";
        }

        try
        {

            StringBuilder sb = new StringBuilder(String.Empty);

            int no_of_sheets = 0;
            using (FileStream excel_stream = new FileStream(excel_filename, FileMode.Open,FileAccess.Read, FileShare.ReadWrite))
            {
                using (SpreadsheetDocument document = SpreadsheetDocument.Open(excel_stream, false))
                {
                    WorkbookPart workbookPart = document.WorkbookPart;
                    foreach (OpenXmlElement o in workbookPart.Workbook.Sheets)
                    {
                        Sheet currSheet = (Sheet)o;
                        if (no_of_sheets != 0)
                        {
                            sb.Append("\t");
                        }
                        sb.Append(currSheet.Name);
                        no_of_sheets++;
                    }

                    sb.Append("\r\n");
                }
            }

            return sb.ToString() ;

        }
        catch (Exception e)
        {
            return e.Message;
        }
        
    }

    /// <summary>
    /// Opens a name that does not exist; an IOException from that open is swallowed, while any
    /// other exception reaches the caller.
    /// </summary>
    public void TestDLLExists()
    {
        try
        {
            using (SpreadsheetDocument xlWorkbook = SpreadsheetDocument.Open("thisisafilenamethatshouldnotexist123", false))
            {
            }
        }
        catch (System.IO.IOException)
        {
            return;
        }

    }

    /// <summary>
    /// Appends one line to a fixed log file, opening and closing the file on each call.
    /// </summary>
    public static void log_it(string output)
    {
        using (StreamWriter sw = new StreamWriter(@"c:\temp\openexcel_log.txt", true))
        {
            sw.WriteLine(output);
        }
        return;
    }

    /// <summary>
    /// Writes the text streamed to WriteOutXml into a sheet of the given workbook, creating the
    /// file if needed. Returns '0' and a tab on success, or the exception's HResult, a tab and its
    /// message on failure.
    /// </summary>
    public string ExportOpenXMLExcel(string filename, string sheetname, string fmtData, string dformat, int pid, int indo)
    {
        try
        {
            // Under appDomainLock, reflection replaces the current domain's security identity with
            // evidence holding only the MyComputer zone. The code then asks for the domain's
            // isolated user store and falls back to the machine store for the assembly; a failure
            // of the first probe is ignored.
            lock (appDomainLock)
            {
                Evidence ev1 = Thread.GetDomain().Evidence;
                try
                {
                    IsolatedStorageFile.GetUserStoreForDomain();
                }
                catch (Exception)
                {
                }

                Evidence ev = new Evidence();
                ev.AddHost(new System.Security.Policy.Zone(System.Security.SecurityZone.MyComputer));

                AppDomain myDomain = Thread.GetDomain();
                myDomain.GetType().GetField("_SecurityIdentity",
                    BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(myDomain, ev);

                Evidence ev2 = Thread.GetDomain().Evidence;
                try
                {
                    IsolatedStorageFile.GetUserStoreForDomain();
                }
                catch
                {
                    IsolatedStorageFile.GetMachineStoreForAssembly();
                }
            }

            OpenXmlWriterHelper openXmlExportHelper = new OpenXmlWriterHelper(numberFormat);

            // Sheet names are cut to 31 characters, the spreadsheet limit, before any lookup or
            // insert.
            if (sheetname.Length > 31)
            {
                sheetname = sheetname.Substring(0, 31);
            }

            if (File.Exists(filename))
            {
                // Opened for editing. The custom stylesheet is saved first because the style
                // indices in WriteColumns are counted from its CellFormats.
                using (SpreadsheetDocument xlWorkbook = SpreadsheetDocument.Open(filename, true))
                {
                    var workbookPart = xlWorkbook.WorkbookPart;
                    openXmlExportHelper.SaveCustomStylesheet(workbookPart, dformat);

                    // Names are matched ignoring case here; the part is then found by the sheet's
                    // own stored name.
                    var theSheet = workbookPart.Workbook.Descendants<Sheet>().FirstOrDefault(s => sheetname.Equals(s.Name, StringComparison.OrdinalIgnoreCase));

                    if (theSheet != null) // replace sheet
                    {
                        // Style indices in WriteColumns are taken from the end of this list.
                        int cellFormatsCount = workbookPart.WorkbookStylesPart.Stylesheet.CellFormats.ChildElements.Count;
                        WriteOutXml(GetWorkSheetPartFromSheetName(workbookPart, theSheet.Name), openXmlExportHelper, fmtData, cellFormatsCount, pid, indo);
                    }
                    else
                    {
                        WorksheetPart newWorkSheetPart = workbookPart.AddNewPart<WorksheetPart>();
                        var sheets = workbookPart.Workbook.GetFirstChild<Sheets>();
                        string relationshipId = workbookPart.GetIdOfPart(newWorkSheetPart);

                        // A new sheet's id is one more than the largest existing id, or 1 in an
                        // empty workbook; ids 1, 2 and 5 give 6.
                        uint sheetId = 1;
                        if (sheets.Elements<Sheet>().Count() > 0)
                        {
                            sheetId = sheets.Elements<Sheet>().Select(s => s.SheetId.Value).Max() + 1;
                        }

                        Sheet newsheet = new Sheet() { Id = relationshipId, SheetId = sheetId, Name = sheetname };
                        sheets.Append(newsheet);

                        int cellFormatsCount = workbookPart.WorkbookStylesPart.Stylesheet.CellFormats.ChildElements.Count;
                        WriteOutXml(newWorkSheetPart, openXmlExportHelper, fmtData, cellFormatsCount, pid, indo);
                    }

                    // Leaving the using block disposes the document, which saves the changes.
                    return "0\t";
                }
            }
            else // create workbook
            {
                // New workbook: the stylesheet comes first, then the workbook with one sheet, id
                // 1, pointing at a fresh worksheet part.
                using (SpreadsheetDocument xlWorkbook = SpreadsheetDocument.Create(filename, SpreadsheetDocumentType.Workbook))
                {
                    WorkbookPart workbookPart = xlWorkbook.AddWorkbookPart();
                    openXmlExportHelper.SaveCustomStylesheet(workbookPart, dformat);

                    workbookPart.Workbook = new Workbook();
                    Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());
                    WorksheetPart newWorkSheetPart = workbookPart.AddNewPart<WorksheetPart>();
                    Sheet newsheet = new Sheet() { Id = workbookPart.GetIdOfPart(newWorkSheetPart), SheetId = 1, Name = sheetname };
                    sheets.Append(newsheet);
                    int cellFormatsCount = workbookPart.WorkbookStylesPart.Stylesheet.CellFormats.ChildElements.Count;
                    WriteOutXml(newWorkSheetPart, openXmlExportHelper, fmtData, cellFormatsCount, pid, indo);
                }

                return "0\t";
            }
        }
        catch (Exception e)
        {
            // The named events may still be open when a failure happens inside WriteOutXml, so
            // they are closed here.
            if (eventThreadReadDone != null)
            {
                eventThreadReadDone.Close();
            }
            if (eventMainWriteDone != null)
            {
                eventMainWriteDone.Close();
            }
            return e.HResult.ToString() + "\t" + e.Message;
        }
    }

    /// <summary>
    /// Finds a sheet's worksheet part by exact, case-sensitive name; returns null when no sheet
    /// matches.
    /// </summary>
    private WorksheetPart GetWorkSheetPartFromSheetName(WorkbookPart workbookPart, string sheetName)
    {
        foreach (OpenXmlElement o in workbookPart.Workbook.Sheets)
        {
            Sheet currSheet = (Sheet)o;
            if (sheetName.Equals(currSheet.Name, StringComparison.Ordinal))
            {
                return (WorksheetPart)workbookPart.GetPartById(currSheet.Id);
            }
        }

        return null;
    }

    /// <summary>
    /// The first line holds row_idx, which is one more than the rows read, and max_col_reclen; a
    /// header plus three data rows give '5:' and the widest row's byte total. Then come the header
    /// line and one tab-ended group per column: position, width, decimals, and the S, C, N, D, T
    /// and E counts.
    /// </summary>
    private string GetCellMetaData(string fil_filename)
    {

        StringBuilder sb = new StringBuilder("");

        // row_idx still at 1 means no Row element was read.
        if (row_idx == 1 && max_col_reclen == 0)
        {
            File.Delete(fil_filename);
        } 
        else
        {
            sb.AppendFormat("{0}:{1}\r\n", row_idx, max_col_reclen);
            sb.Append(header_text);
            sb.Append("\r\n");
            foreach (CellMeta cm in allCellsMeta)
            {
                sb.AppendFormat("{0}:{1}:{2}:{3}:{4}:{5}:{6}:{7}:{8}\t", cm.idx, cm.max_col_len, cm.max_dec_count, 
                                                                        cm.s_type_count, cm.c_type_count, cm.n_type_count,
                                                                        cm.d_type_count, cm.t_type_count, cm.e_type_count);
            }
        }

        sb.Append("\r\n");
        return sb.ToString() ;

    }

    /// <summary>
    /// Meta-mode measurement: an empty value is counted as a single space, so no column width is 0.
    /// </summary>
    private void OutputCell()
    {
        if (cell_value.Length == 0)
        {
            cell_value = " ";
        }
        cell_len = GetEncoding().GetByteCount(cell_value);
        row_col_len += cell_len;
    }

    /// <summary>
    /// The same measurement as OutputCell, but for data rows the cell's bytes, leading tab
    /// included, are also written.
    /// </summary>
    private void OutputCellWrite(BinaryWriter bw)
    {
        if (cell_value.Length == 0)
        {
            cell_text.Append(" ");
            cell_value = " ";
        }
        // The bytes include the leading tab in cell_text, but cell_len counts only the value.
        // Column widths therefore exclude separators.
        byte[] cell_byte = GetEncoding().GetBytes(cell_text.ToString());
        cell_len = GetEncoding().GetByteCount(cell_value);
        row_col_len += cell_len;
        if (row_idx != 1)
        {
            bw.Write(cell_byte);
        }
    }

    /// <summary>
    /// In row 1 (every call here passes true) this stores the header name and returns; a blank
    /// header becomes 'F' plus the position, for example 'F3'. In data rows the selected column's
    /// CellMeta is found or created by position and then updated.
    /// </summary>
    private void UpdateCellMeta(bool skipfirstrow)
    {

        // Uses the position counter when it differs from the sheet column; the two agree when the
        // range starts at column A.
        int idx = cell_idx;
        if (cell_idx != cell_inc_idx) 
        { 
            idx = cell_inc_idx; 
        }

        if (skipfirstrow == true && row_idx == 1)
        {
            if (cell_value == " ")
            {
                string fieldname = "F";
                fieldname += cell_inc_idx.ToString();
                cell_value = fieldname;
            }
            try
            {
                sheetFieldMap.Add(idx, cell_value);
            }
            catch (ArgumentException)
            {
                duplicateSheetFieldMapKey = true;
                sheetFieldMap.Add(idx, cell_value);
            }

            if (only_column_header == true || IsSelectedColumn(GetCellIndex()) == true )
            {
                header_text.AppendFormat("{0}\t", cell_value);
            }
            return ;
        }
        else
        {
            if (only_column_header == true || IsSelectedColumn(GetCellIndex()) == true)
            {
                // Linear search by position; allCellsMeta holds one entry per position.
                CellMeta cm = allCellsMeta.FirstOrDefault(cm2 => cm2.idx == cell_inc_idx);
                if (cm == null)
                {
                    cm = new CellMeta();
                    cm.idx = cell_inc_idx;
                    allCellsMeta.Add(cm);
                    cm = allCellsMeta.FirstOrDefault(cm2 => cm2.idx == cell_inc_idx);
                }

                if (cell_len > cm.max_col_len)
                {
                    cm.max_col_len = cell_len;
                }

                switch (cell_type)
                {
                    case 'S':
                        cm.s_type_count++;
                        break;
                    case 'D':
                        cm.d_type_count++;
                        break;
                    case 'T':
                        cm.t_type_count++;
                        break;
                    case 'E':
                        cm.e_type_count++;
                        break;
                    case 'N':
                        cm.n_type_count++;
                        // Counts the digits after the last separator; requiring an index greater
                        // than 0 skips values that have no separator. '12.345' gives 6 - 2 - 1 =
                        // 3.
                        if (cell_value.LastIndexOf(numberFormat.NumberDecimalSeparator) > 0)
                        {
                            int cur_max_dec_count = cell_value.Length -
                                                    cell_value.LastIndexOf(numberFormat.NumberDecimalSeparator) -
                                                    1;
                            if (cur_max_dec_count > cm.max_dec_count)
                            {
                                cm.max_dec_count = cur_max_dec_count;
                            }
                        }

                        break;
                    case 'C':
                        cm.c_type_count++;
                        break;
                    case 'Z':
                        cm.z_type_count++;
                        break;
                    default:
                        cm.u_type_count++;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Latin-1 uses one byte per character and UTF-8 up to four, so 'é' counts as 1 or 2 in
    /// cell_len depending on is_ascii. GetBytes adds no byte-order mark.
    /// </summary>
    private Encoding GetEncoding()
    {
        if (is_ascii)
        {
            return Encoding.GetEncoding("iso-8859-1");
        } 
        else
        {
            return Encoding.UTF8;
        }
    }

    /// <summary>
    /// Key for sheetFieldMap lookups; it matches the idx that UpdateCellMeta used when the header
    /// row was stored.
    /// </summary>
    private int GetCellIndex()
    {
        if (duplicateSheetFieldMapKey == true || cell_idx != cell_inc_idx)
        {
            return cell_inc_idx;
        }
        else
        {
            return cell_idx;
        }

    }

    /// <summary>
    /// Sets cell_type, cell_value and cell_len for currentCell, trying in turn: shared string,
    /// styled value (date or number), unstyled value, inline string, any inner text, and otherwise
    /// empty.
    /// </summary>
    private void ExtractCellInfo(WorkbookPart workbookPart, OpenXmlElement[] sst)
    {

        cell_type = 'U';
        cell_value = string.Empty;
        cell_len = 0;

        if ((currentCell.DataType != null) && (currentCell.DataType == CellValues.SharedString))
        {

	    if (currentCell.CellValue != null) {
                // The cell value is an index into the shared string array; '4' reads the fifth
                // entry's text.
                cell_value = sst[int.Parse(currentCell.CellValue.Text)].InnerText;
            }
	    else
	    {
	        cell_value = currentCell.InnerText;
	    }
            // Whitespace-only shared strings count as empty.
            if (string.IsNullOrEmpty(cell_value) || string.IsNullOrWhiteSpace(cell_value))
            {
                cell_type = 'Z';
            }
            else
            {
                cell_type = 'S';
            }
        } 
        else if ((currentCell.CellValue != null) && (currentCell.StyleIndex != null))
        {
            // Only styled cells can be dates; their value is an OLE Automation serial number, read
            // with the invariant format.
            if (DateTimeFormatHelper.IsDateTimeCell(currentCell,System.Globalization.CultureInfo.InvariantCulture.NumberFormat))
            {
                if (DateTimeFormatHelper.IsDateTimeCellWithTime(currentCell) == true) 
                {
                    DateTime dtm = DateTime.FromOADate(Convert.ToDouble(currentCell.CellValue.Text, System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
                    // Serials below 2 fall before 1900 (serial 0 is 1899-12-30), so only the time
                    // is kept; 0.5 gives '12:00:00'.
                    if (dtm.Year < 1900)
                    {
                        cell_value = dtm.ToString("HH:mm:ss");
                        cell_type = 'T';
                    }
                    else
                    {
                        cell_value = dtm.ToString("yyyy-MM-dd HH:mm:ss");
                        cell_type = 'E';
                    }
                }
                else 
                {
                    DateTime dtm = DateTime.FromOADate(Convert.ToDouble(currentCell.CellValue.Text, System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
                    cell_value = dtm.ToString("yyyy-MM-dd");
                    cell_type = 'D';
                }
            }
            else
            {
                ProcessNumChar();
            }
        }
        else if (currentCell.CellValue != null)
        {
            ProcessNumChar();
        }
        else if ((currentCell.InlineString != null) && (currentCell.InlineString.Text != null))
        {
            cell_value = currentCell.InlineString.Text.InnerText;
            cell_type = 'S';
        }
        else if (currentCell.InnerText != null) 
        {
            cell_value = currentCell.InnerText;
            cell_type = 'S';
	    }
        else
        {
            cell_type = 'Z';
        }

        // Empty text from any branch ends up as 'Z'.
        if (cell_value.Length == 0)
        {
            cell_type = 'Z';
        }

        // Trailing spaces are dropped, and the escaped carriage return before a newline, tabs and
        // line breaks all become spaces, so a value cannot split a field or a line in the output.
        cell_value = cell_value.TrimEnd();
        cell_value = cell_value.Replace("_x000D_\n", " ").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }

    /// <summary>
    /// Works on the raw value text: numbers (no data type, or Number) are rounded and reformatted
    /// as 'N', other typed values keep their text as 'C', and empty text becomes 'Z'.
    /// </summary>
    private void ProcessNumChar() 
    { 
        cell_value = currentCell.CellValue.Text;

        if (cell_value.Length > 0)
        {
            if(currentCell.DataType == null || currentCell.DataType == CellValues.Number) 
            {
                cell_type = 'N';
                double dblCellValue = double.Parse(cell_value, CultureInfo.InvariantCulture);
                // Rounding to 6 places turns 0.1234567 into 0.123457, which is written as
                // '0,123457' when ',' is the separator.
                dblCellValue = Math.Round(dblCellValue, 6);
                cell_value = dblCellValue.ToString(numberFormat);
                // Very large or small values format in exponent form, such as 1E+20 or 1E-05;
                // decimal parsing spells them out in full digits.
                if (cell_value.ToLower().IndexOf('e') > 0)
                {
                    try
                    {
                        cell_value = decimal.Parse(cell_value, NumberStyles.Float , numberFormat).ToString(numberFormat);
                    }
                    catch (Exception) 
                    {
                        // Beyond the decimal range, the value is reformatted with a custom pattern
                        // and marked 'C' instead of 'N'; if that also fails, the exponent text
                        // stays.
                        try
                        {
                            string fmt = "#" + numberFormat.NumberDecimalSeparator + "##0";
                            cell_value = double.Parse(cell_value, CultureInfo.InvariantCulture).ToString(fmt);
                            cell_type = 'C';
                        }
                        catch (Exception) 
                        {
                            cell_type = 'C';
                        }
                    }
                }
            }
            else 
            {
                cell_type = 'C';
		        return;
            }
        } 
        else
        {
            cell_type = 'Z';
        }
    } 

    /// <summary>
    /// Header lines are always inline strings. Data fields take their letter from fmtData at the
    /// same position: 'N', 'D' or 'L' in any case, with anything else staying inline text. fmtData
    /// needs an entry for every column.
    /// </summary>
    private CellValues GetColumnFmt(string[] fmtDataList, int columnCount, int lineCount)
    {
        CellValues columnFmt = CellValues.InlineString; 
        if (lineCount > 0)
        {
            string columnFmtStr =  fmtDataList[columnCount];
            if (columnFmtStr.ToUpper().Equals("N"))
            {
                columnFmt = CellValues.Number;
            }
            else if (columnFmtStr.ToUpper().Equals("D"))
            {
                columnFmt = CellValues.Date;
            } 
            else if (columnFmtStr.ToUpper().Equals("L"))
            {
                columnFmt = CellValues.Boolean;
            }
        }
        return columnFmt;
    }

    /// <summary>
    /// Writes one tab-separated line as the cells of the current row. Each reference combines the
    /// column letters for the field's position with lineCount + 1, so the third field of the second
    /// line is 'C2'.
    /// </summary>
    private void WriteColumns(OpenXmlPartWriterWithRaw writer, string line, int lineCount,
                              OpenXmlWriterHelper openXmlExportHelper, string fmtData, int cellFormatsCount)
    {
        int columnCount = 0;
        string[] fmtDataList = fmtData.Split('\t');
        foreach (var columnValue in line.Split('\t'))
        {
            List<OpenXmlAttribute> attributes = new List<OpenXmlAttribute>();
            string columnLetter = CellHelper.ColumnIndexToColumnLetter(columnCount + 1) + (lineCount + 1).ToString();
            attributes.Add(new OpenXmlAttribute("r", null, columnLetter));
            
            if (lineCount == 0) // column headers
            {
		        // Styles are counted back from the end of CellFormats: with 10 formats, the header
		        // uses 9, plain dates 5, times 4, date-times 3 and every other data cell 2. These
		        // offsets depend on the order SaveCustomStylesheet leaves at the end of the list.
		        int headerFormat = cellFormatsCount - 1;
                attributes.Add(new OpenXmlAttribute("s", null, headerFormat.ToString()));
                openXmlExportHelper.WriteCellValueSax(writer, columnValue, CellValues.InlineString , columnLetter, headerFormat , attributes);
                
            }
            else  // data rows
            {
                CellValues columnFormat = GetColumnFmt(fmtDataList, columnCount, lineCount);
                if (columnFormat == CellValues.Date)
                {
                    // Blank date fields, and fields DateTime.Parse rejects, write no cell at all,
                    // which leaves a gap in the row.
                    if (columnValue.Trim().Length > 0) 
                    {
                        int dataFormat = cellFormatsCount - 5;
                        try
                        { 
                            DateTime myDateValue;
                            myDateValue = DateTime.Parse(columnValue, System.Globalization.CultureInfo.InvariantCulture);

                            // The value length picks the style: 10 characters for a plain date, 8
                            // for a time (its serial keeps no date), anything else for date and time.
                            if (columnValue.Trim().Length == 10) 
                            {
                                dataFormat = cellFormatsCount - 5;
                                attributes.Add(new OpenXmlAttribute("s", null, dataFormat.ToString()));
                            } 
                            else if (columnValue.Trim().Length == 8 ) 
                            {
                                dataFormat = cellFormatsCount - 6;
                                // Keeping only the time-of-day ticks makes ToOADate return just
                                // the day fraction; '13:30:00' becomes 0.5625.
                                myDateValue = new DateTime(myDateValue.TimeOfDay.Ticks);
                                attributes.Add(new OpenXmlAttribute("s", null, dataFormat.ToString()));
                            } 
                            else 
                            {
                                dataFormat = cellFormatsCount - 7;
                                attributes.Add(new OpenXmlAttribute("s", null, dataFormat.ToString()));
                            }
                            openXmlExportHelper.WriteCellValueSax(writer, myDateValue.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture), CellValues.Date, columnLetter, dataFormat, attributes);

                        }
                        catch (FormatException)
                        {
                        }
                    }
                }
                else 
                {
		                // Numbers, booleans and text go to the helper with the column's value kind
		                // and the general data style.
		                int dataFormat = cellFormatsCount - 8;
                        attributes.Add(new OpenXmlAttribute("s", null, dataFormat.ToString()));
                        openXmlExportHelper.WriteCellValueSax(writer, columnValue, columnFormat, columnLetter, dataFormat, attributes);
                }
            }
            
            columnCount++;
        }
    }

    /// <summary>
    /// Streams the worksheet XML: an optional Columns element, then SheetData built from lines read
    /// out of a memory-mapped view that another process fills in blocks.
    /// </summary>
    private void WriteOutXml(WorksheetPart workSheetPart, OpenXmlWriterHelper openXmlExportHelper, string fmtData, int cellFormatsCount, int pid, int indo)
    {
        using (OpenXmlPartWriterWithRaw writer = new OpenXmlPartWriterWithRaw(workSheetPart))
        {
            writer.WriteStartElement(new Worksheet());
            //If Date exist then populate Column Style
            if (fmtData.IndexOf('D') >= 0) 
            {
                writer.WriteStartElement(new Columns());
                int columnId = 1;
                foreach (var cell in fmtData.Split('\t'))
                {
                    if (cell == "D") 
                    {
                        List<OpenXmlAttribute> attributes = new List<OpenXmlAttribute>() {
                                                                new OpenXmlAttribute("min", null, columnId.ToString()),
                                                                new OpenXmlAttribute("max", null, columnId.ToString()),
                                                                new OpenXmlAttribute("width", null, "18")
                                                            };
                        writer.WriteStartElement(new Column(), attributes);
                        writer.WriteEndElement();
                        
                    } 
                    columnId++;
                }
                writer.WriteEndElement();
            }
            writer.WriteStartElement(new SheetData());

            int lineCount = 0;
            // One line's UTF-8 bytes must fit in this buffer; CR and zero bytes are not stored.
            byte[] lineBytes = new byte[262144]; //256KB Buffer

            // The map and both events are named from pid and indo, so both sides must use the same
            // pair.
            using (MemoryMappedFile mmf = MemoryMappedFile.OpenExisting("sharedmap_" + pid.ToString() + "_" + indo.ToString()))
            {
                eventThreadReadDone = EventWaitHandle.OpenExisting("threadreaddone_" + pid.ToString() + "_" + indo.ToString());
                eventMainWriteDone = EventWaitHandle.OpenExisting("mainwritedone_" + pid.ToString() + "_" + indo.ToString());

                using (MemoryMappedViewStream stream = mmf.CreateViewStream())
                {
                    // Signals readiness first. After that, the other side signals mainwritedone
                    // when a block is ready, and this side answers with threadreaddone once it has
                    // consumed the block.
                    eventThreadReadDone.Set();
                    while (true)
                    {
                        eventMainWriteDone.WaitOne();
                        int lastByte;
                        int lineLength = 0;
                        // Reads lines until an empty one; a line ends at LF, at a zero byte, or at
                        // the end of the view.
                        while (true)
                        {
                            lineLength = 0;
                            do
                            {
                                lastByte = stream.ReadByte();

                                if (lastByte != -1 && lastByte != 0 && lastByte != '\r' && lastByte != '\n')
                                {
                                    lineBytes[lineLength] = (byte)lastByte;
                                    lineLength++;
                                }
                            }
                            while ((lastByte != -1) && (lastByte != 0 && lastByte != '\n'));

                            int charCount = Encoding.UTF8.GetCharCount(lineBytes, 0, lineLength);
                            char[] chars = new char[charCount];
                            charCount = Encoding.UTF8.GetChars(lineBytes, 0, lineLength, chars, 0);
                            var s = new string(chars, 0, charCount);
                            // An empty line, including a zero byte right after a line, ends the
                            // current block.
                            if (string.IsNullOrEmpty(s))
                            {
                                break;
                            }
                            writer.WriteStartElement(WriterRow);
                            WriteColumns(writer, s, lineCount, openXmlExportHelper, fmtData, cellFormatsCount);
                            writer.WriteEndElement();
                            lineCount++;
                            
                        }

                        // The byte after the block's terminator is read before the stream is
                        // rewound for the next block.
                        int byteAfterBlock = stream.ReadByte();
                        stream.Position = 0; 
                        eventThreadReadDone.Set();
                        // While only the header line has arrived, the loop waits for more, unless
                        // the block ended on a zero byte followed by another zero.
                        if (lineCount == 1)
                        {
                            if (lastByte != 0)
                            {
                                continue;
                            }
                            if (byteAfterBlock != 0)
                            {
                                continue;
                            }
                            break;
                        }
                        else
                        {
                            // Later blocks end the export when the block ended on a zero byte and
                            // the view's first byte is also zero; that read advanced the position,
                            // so the stream is rewound again.
                            if ((lastByte == 0) && (stream.ReadByte() == 0))
                            {
                                break;
                            }
                            else
                            {
                                stream.Position = 0; 
                            }
                        }
                    }
                }
                eventThreadReadDone.Close();
                eventMainWriteDone.Close();
            }

            // Closes SheetData and then Worksheet.
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.Close();
        }
    }

    /// <summary>
    /// An instance field, so the lock only serializes ExportOpenXMLExcel calls on the same
    /// OpenExcel object.
    /// </summary>
    private object appDomainLock = new object();
}
