/*
 * Reads newline-terminated lines from a BinaryReader as UTF-8 text, stopping at the stream's end,
 * and reuses a caller-supplied byte buffer.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

public static class BinaryReaderExtension
{
        public static string ReadLine(this BinaryReader reader, ref byte[] characters)
	{
		if (IsEndOfStream(reader))
		{
			// Returns null only when nothing is left to read.
			return null;
		}

		byte b;
		int position = 0;

		while ((!IsEndOfStream(reader)) && ((b = reader.ReadByte()) != 10))
		{
			// Carriage returns are dropped, so CRLF endings give the same text as LF endings.
			if (b == 13 || b == 10)
				continue;
			if (position == characters.Length)
				Array.Resize(ref characters, Math.Max(16, characters.Length * 2));
			characters[position++] = b;
		}
		
		return Encoding.UTF8.GetString(characters, 0, position);
	}
	public static bool IsEndOfStream(this BinaryReader reader)
	{
		return reader.BaseStream.Position == reader.BaseStream.Length;
	}
}
