using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace OpenExcelNS
{
	/// <summary>
	/// Holds per-workbook state in static fields, so SetupDateTimeFormats must run before
	/// IsDateTimeCell or IsDateTimeCellWithTime, and a second workbook's setup replaces the first's
	/// maps.
	/// </summary>
	public class DateTimeFormatHelper
	{
		static Dictionary<uint, NumberingFormat> _dateTimeCellFormats;
		static Dictionary<uint, NumberingFormat> _dateTimeCellWithTimeFormats;

		public static void SetupDateTimeFormats(WorkbookPart workbookPart)
		{
			_dateTimeCellFormats = GetDateTimeCellFormats(workbookPart);
			// Must follow the line above, because the time map is built by filtering the date map
			// just stored in the static field.
			_dateTimeCellWithTimeFormats = GetDateTimeCellWithTimeFormats();
		}

		static Dictionary<uint, NumberingFormat> GetDateTimeCellFormats(WorkbookPart workbookPart)
		{
			Dictionary<uint, NumberingFormat> dateTimeCellFormats = new Dictionary<uint, NumberingFormat>();
			Dictionary<uint, NumberingFormat> numberFormats = new Dictionary<uint, NumberingFormat>();
			UInt32 index = 0;

			if (workbookPart.WorkbookStylesPart.Stylesheet.NumberingFormats != null)
			{
				// Keeps only the first entry per NumberFormatId, so a duplicate id cannot make
				// ToDictionary throw.
				numberFormats = (
					from nf in workbookPart.WorkbookStylesPart.Stylesheet.NumberingFormats.Descendants<NumberingFormat>()
					group nf by nf.NumberFormatId.Value into gp
					select gp.First()
					)
					.Where(nf => dateTimeFormatRegex.Match(nf.FormatCode.Value).Success)
					.ToDictionary(nf => nf.NumberFormatId.Value);
			}

			// The position of each CellFormat is the style index cells refer to, so index must
			// advance for every entry, matched or not.
			foreach (var cellFormat in workbookPart.WorkbookStylesPart.Stylesheet.CellFormats.Descendants<CellFormat>())
			{
				// A missing ApplyNumberFormat counts as applying the number format; only an
				// explicit false skips it.
				if (cellFormat.ApplyNumberFormat == null || (cellFormat.ApplyNumberFormat != null && cellFormat.ApplyNumberFormat.Value))
				{
					// A custom format with the same id takes precedence over the built-in id list.
					if (numberFormats.ContainsKey(cellFormat.NumberFormatId.Value))
					{
						var formatReader = new FormatReader() { FormatString = numberFormats[cellFormat.NumberFormatId.Value].FormatCode.InnerText };
						if (formatReader.IsDateFormatString())
							dateTimeCellFormats.Add(index, numberFormats[cellFormat.NumberFormatId.Value]);
					}
					else if(builtInDateTimeNumberFormats.ContainsKey(cellFormat.NumberFormatId.Value))
					{
						dateTimeCellFormats.Add(index, builtInDateTimeNumberFormats[cellFormat.NumberFormatId.Value]);
					}
				}
				index++;
			}

			return dateTimeCellFormats;
		}

		/// <summary>
		/// Populates a Dictionary with pairs whose key represents a CellFormat index referencing a datetime
		/// format that uses time (a built-in time format, or a format code matching the time pattern).
		/// </summary>
		/// <returns>A Dictionary containing CellKeys and all NumberFormats with their assigned Time.</returns>
		static Dictionary<uint, NumberingFormat> GetDateTimeCellWithTimeFormats()
		{
			Dictionary<uint, NumberingFormat> dateTimeCellWithTimeFormats = new Dictionary<uint, NumberingFormat>();
			foreach (var dateTimeFormat in _dateTimeCellFormats)
			{
				// Built-in entries carry only an id and no FormatCode, so they are recognised by
				// id here rather than by the pattern.
				if (builtInTimeNumberFormats.ContainsKey(dateTimeFormat.Value.NumberFormatId.Value))
				{
					dateTimeCellWithTimeFormats.Add(dateTimeFormat.Key, dateTimeFormat.Value);
				}
				else if (dateTimeFormat.Value.FormatCode != null && timeFormatRegex.Match(dateTimeFormat.Value.FormatCode.Value).Success)
				{
					dateTimeCellWithTimeFormats.Add(dateTimeFormat.Key, dateTimeFormat.Value);
				}
			}
			return dateTimeCellWithTimeFormats;
		}

		/// <summary>
		/// Returns false for an unstyled cell or a value that does not parse as a number, so text
		/// in a date-styled cell is not reported as a date.
		/// </summary>
		public static bool IsDateTimeCell(Cell cell, NumberFormatInfo invariantProvider)
		{
			if (cell.StyleIndex == null || cell.CellValue == null) return false;

			double val;
			if (!double.TryParse(cell.CellValue.Text, NumberStyles.Any, invariantProvider, out val))
				return false;

			uint valueIndex;
			if (!uint.TryParse(cell.StyleIndex, NumberStyles.Any, invariantProvider, out valueIndex))
				return false;

			return _dateTimeCellFormats.ContainsKey(valueIndex);
		}

		/// <summary>
		/// Returns whether a given cell is one that contains datetime fields with times.
		/// The method searches cells whose StyleIndex has been mapped in the _dateTimeCellWithTimeFormats dictionary.
		/// If the StyleIndex can be found within the Dictionary, the cell contains datetime and time data.
		/// </summary>
		/// <param name="cell">Celltype to check for Datetime with Time value.</param>
		/// <returns>Returns true if cell the given contains Datetime and Time data values.</returns>
		public static bool IsDateTimeCellWithTime(Cell cell)
		{
			if (cell.StyleIndex == null)
				return false;
			// Unlike IsDateTimeCell, the stored value is not checked to be numeric here.
			return _dateTimeCellWithTimeFormats.ContainsKey(cell.StyleIndex);
		}

		static uint[] builtInDateTimeNumberFormatIDs =
		{
			14, 15, 16, 17, 18, 19, 20, 21, 22,
			27, 28, 29, 30, 31, 32, 33, 34, 35, 36,
			45, 46, 47, 50, 51, 52, 53, 54, 55, 56, 57, 58
		};

		static Dictionary<uint, NumberingFormat> builtInDateTimeNumberFormats = builtInDateTimeNumberFormatIDs.ToDictionary(
			id => id,
			id => new NumberingFormat { NumberFormatId = id }
		);

		/// <summary>
		/// Matches a date or time letter outside square brackets, or an elapsed-time token such as
		/// [h], [mm] or [ss].
		/// </summary>
		static Regex dateTimeFormatRegex = new Regex(@"((?=([^[]*\[[^[\]]*\])*([^[]*[ymdhs]+[^\]]*))|.*\[(h|mm|ss)\].*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

		static uint[] builtInTimeNumberFormatIDs =
		{
			18, 19, 20, 21, 22, 32, 33, 34, 35, 45, 46, 47, 52, 53, 55, 56
		};

		static Dictionary<uint, NumberingFormat> builtInTimeNumberFormats = builtInTimeNumberFormatIDs.ToDictionary(
			id => id,
			id => new NumberingFormat { NumberFormatId = id }
		);

		/// <summary>
		/// Requires minutes next to seconds or hours, for example "h:mm" or "mm:ss", so a lone "mm"
		/// (month) does not count as time.
		/// </summary>
		static Regex timeFormatRegex = new Regex(@"(mmss)|(mm.ss)|(h.mm)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
	}
}
