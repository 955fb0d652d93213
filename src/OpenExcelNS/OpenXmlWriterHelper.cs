using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;

namespace OpenExcelNS
{
	/// <summary>
	/// Styles and cells of a sheet that is exported with OpenXmlPartWriterWithRaw.
	/// </summary>
	public class OpenXmlWriterHelper
	{
		private NumberFormatInfo numberFormat;

		public OpenXmlWriterHelper(NumberFormatInfo numberFormat)
		{
			this.numberFormat = numberFormat;
		}

		/// <summary>
		/// Appends eight cell formats to the workbook's stylesheet, or to a new one. WriteColumns counts
		/// back from the end: count-8 every other data cell, count-7 date-times, count-6 times, count-5
		/// dates and count-1 the header. count-4 to count-2 are plain, so that the count holds.
		/// </summary>
		public void SaveCustomStylesheet(WorkbookPart workbookPart, string dformat)
		{
			if (workbookPart.WorkbookStylesPart == null)
			{
				workbookPart.AddNewPart<WorkbookStylesPart>().Stylesheet = new Stylesheet(
					new Fonts(new Font(new FontSize() { Val = 11 }, new FontName() { Val = "Calibri" })),
					new Fills(new Fill(new PatternFill() { PatternType = PatternValues.None }), new Fill(new PatternFill() { PatternType = PatternValues.Gray125 })),
					new Borders(new Border()),
					new CellStyleFormats(new CellFormat() { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0 }),
					new CellFormats(new CellFormat() { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0 }));
			}
			Stylesheet stylesheet = workbookPart.WorkbookStylesPart.Stylesheet;

			if (stylesheet.NumberingFormats == null)
			{
				stylesheet.InsertAt(new NumberingFormats(), 0);
			}
			// Custom number formats start at 164; the new ones follow the workbook's own.
			uint dateFormatId = Math.Max(163, stylesheet.NumberingFormats.Elements<NumberingFormat>().Select(nf => nf.NumberFormatId.Value).DefaultIfEmpty(0u).Max()) + 1;
			stylesheet.NumberingFormats.Append(new NumberingFormat() { NumberFormatId = dateFormatId, FormatCode = dformat },
			                                   new NumberingFormat() { NumberFormatId = dateFormatId + 1, FormatCode = dformat + " hh:mm:ss" });
			stylesheet.NumberingFormats.Count = (uint)stylesheet.NumberingFormats.ChildElements.Count;

			Font headerFont = (Font)stylesheet.Fonts.Elements<Font>().First().CloneNode(true);
			headerFont.Bold = new Bold();
			stylesheet.Fonts.Append(headerFont);
			stylesheet.Fonts.Count = (uint)stylesheet.Fonts.ChildElements.Count;

			// 21 is the built-in h:mm:ss.
			uint[] numberFormatIds = { 0, dateFormatId + 1, 21, dateFormatId, 0, 0, 0, 0 };
			foreach (uint numberFormatId in numberFormatIds)
			{
				stylesheet.CellFormats.Append(new CellFormat() { NumberFormatId = numberFormatId, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0, ApplyNumberFormat = numberFormatId != 0 });
			}
			CellFormat headerFormat = (CellFormat)stylesheet.CellFormats.LastChild;
			headerFormat.FontId = stylesheet.Fonts.Count - 1;
			headerFormat.ApplyFont = true;
			stylesheet.CellFormats.Count = (uint)stylesheet.CellFormats.ChildElements.Count;
		}

		/// <summary>
		/// Writes one cell with the caller's attributes (reference and style). A Date value is the OLE
		/// serial number the caller computed; a logical value is true when it starts with 1, T or Y. An
		/// empty value gives a cell with no value.
		/// </summary>
		public void WriteCellValueSax(OpenXmlPartWriterWithRaw writer, string value, CellValues type, string cellReference, int styleIndex, List<OpenXmlAttribute> attributes)
		{
			string xml = string.Empty;
			if (value.Length > 0)
			{
				switch (type)
				{
					case CellValues.InlineString:
						attributes.Add(new OpenXmlAttribute("t", null, "inlineStr"));
						xml = "<x:is><x:t xml:space=\"preserve\">" + SecurityElement.Escape(value) + "</x:t></x:is>";
						break;
					case CellValues.Number:
						xml = "<x:v>" + double.Parse(value, NumberStyles.Any, numberFormat).ToString("R", CultureInfo.InvariantCulture) + "</x:v>";
						break;
					case CellValues.Boolean:
						attributes.Add(new OpenXmlAttribute("t", null, "b"));
						xml = "<x:v>" + ("1TtYy".IndexOf(value[0]) >= 0 ? "1" : "0") + "</x:v>";
						break;
					default:
						xml = "<x:v>" + value + "</x:v>";
						break;
				}
			}
			writer.WriteStartElement(new Cell(), attributes);
			writer.WriteRaw(xml);
			writer.WriteEndElement();
		}
	}
}
