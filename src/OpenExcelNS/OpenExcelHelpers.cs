/*
 * Links a workbook's Sheet entries to their worksheet parts, either by the part's relationship id
 * or by sheet name, and lists every sheet name with its loaded worksheet.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Collections.Generic;
using System.Linq;

namespace OpenExcelNS
{
	internal class OpenExcelHelpers
	{
		public static Sheet GetSheetFromWorkSheet(WorkbookPart workbookPart, WorksheetPart worksheetPart)
		{
			string relationshipId = workbookPart.GetIdOfPart(worksheetPart);
			// Gives null when no Sheet carries this relationship id, and only the first match
			// counts.
			return workbookPart.Workbook.Sheets.Elements<Sheet>().FirstOrDefault(s => s.Id.HasValue && s.Id.Value == relationshipId);
		}

		public static Sheet GetSheetFromName(WorkbookPart workbookPart, string sheetName)
		{
			return workbookPart.Workbook.Sheets.Elements<Sheet>().FirstOrDefault(s => s.Name.HasValue && s.Name.Value == sheetName);
		}

		public static WorksheetPart GetWorkSheetPartFromSheet(WorkbookPart workbookPart, Sheet sheet)
		{
			// The direct cast throws if the id points to a part that is not a WorksheetPart.
			return (WorksheetPart)workbookPart.GetPartById(sheet.Id);
		}

		public static Worksheet GetWorkSheetFromSheet(WorkbookPart workbookPart, Sheet sheet)
		{
			return GetWorkSheetPartFromSheet(workbookPart, sheet).Worksheet;
		}

		public static IEnumerable<KeyValuePair<string, Worksheet>> GetNamedWorksheets(WorkbookPart workbookPart)
		{
			// Select is deferred, so each enumeration looks up the worksheets again, in the order
			// of the Sheets element.
			return workbookPart.Workbook.Sheets.Elements<Sheet>().Select(
				sheet => new KeyValuePair<string, Worksheet>(sheet.Name, GetWorkSheetFromSheet(workbookPart, sheet))
			);
		}
	}
}
