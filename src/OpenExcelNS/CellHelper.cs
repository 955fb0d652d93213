/*
 * Converts between spreadsheet cell references such as "AB12" and their row number, column letters
 * and 1-based column index.
 */
using System;

namespace OpenExcelNS
{
    public class CellHelper
    {
        public static int GetCellReferenceRow(string cellReference)
        {
            int indexStart = 0;

            // Skips the leading letters, so "AB12" parses "12"; a reference without digits parses
            // an empty string and throws.
            foreach (char item in cellReference)
            {
                if (Char.IsDigit(item))
                {
                    break;
                }

                indexStart++;
            }

            return int.Parse(cellReference.Substring(indexStart));
        }

        public static string GetColumnName(string cellReference)
        {
            // Only the first four characters are checked, so "AB12" returns "AB".
            for (int i = 0; i <= 3; i++)
            {
                if (Char.IsNumber(cellReference[i]))
                {
                    return cellReference.Substring(0, i);
                }
            }
            throw new ArgumentOutOfRangeException("cellReference");
        }

        public static int GetColumnIndexFromName(string columnNameOrCellReference)
        {
            int columnIndex = 0;
            int factor = 1;

            for (int pos = columnNameOrCellReference.Length - 1; pos >= 0; pos--)
            {
                // Digits are skipped, so a whole cell reference works; "AB" gives 2 + 26*1 = 28,
                // assuming uppercase letters.
                if (Char.IsLetter(columnNameOrCellReference[pos]))
                {
                    columnIndex += factor * ((columnNameOrCellReference[pos] - 'A') + 1);
                    factor *= 26;
                }
            }

            return columnIndex;
        }

        public static string ColumnIndexToColumnLetter(int colIndex)
        {
            int div = colIndex;
            string colLetter = string.Empty;
            int mod = 0;

            while (div > 0)
            {
                // Bijective base 26: 28 gives mod 1 ('B'), then div 1 gives 'A', yielding "AB";
                // zero or negative yields an empty string.
                mod = (div - 1) % 26;
                colLetter = (char)(65 + mod) + colLetter;
                div = ((div - mod) / 26);
            }
            return colLetter;
        }
    }


}
