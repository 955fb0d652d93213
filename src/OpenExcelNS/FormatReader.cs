using System;
using System.Linq;

namespace OpenExcelNS
{
	/// <summary>
	/// Decides from a number format code alone whether it shows a date or a time.
	/// </summary>
	public class FormatReader
	{
		public string FormatString { get; set; }

		/// <summary>
		/// Quoted text, a character escaped with a backslash, the character after "_" or "*" and
		/// bracketed parts such as [Red] or [$-409] show nothing of a date. The elapsed-time parts
		/// [h], [m], [mm], [s] and [ss] are time. Elsewhere y, m, d, h or s makes a date or time.
		/// </summary>
		public bool IsDateFormatString()
		{
			for (int i = 0; i < FormatString.Length; i++)
			{
				switch (FormatString[i])
				{
					case '"':
						i = SkipTo('"', i);
						break;
					case '\\':
					case '_':
					case '*':
						i++;
						break;
					case '[':
						int end = SkipTo(']', i);
						if (end < FormatString.Length && elapsedTimeParts.Contains(FormatString.Substring(i + 1, end - i - 1).ToLowerInvariant()))
							return true;
						i = end;
						break;
					default:
						if ("ymdhs".IndexOf(Char.ToLowerInvariant(FormatString[i])) >= 0)
							return true;
						break;
				}
			}
			return false;
		}

		/// <summary>
		/// Position of the closing character after start, or the end of the format when it is missing.
		/// </summary>
		int SkipTo(char closing, int start)
		{
			int end = FormatString.IndexOf(closing, start + 1);
			return end < 0 ? FormatString.Length : end;
		}

		static string[] elapsedTimeParts = { "h", "m", "mm", "s", "ss" };
	}
}
