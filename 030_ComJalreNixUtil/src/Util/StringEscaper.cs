using System;

namespace Com.JalreNix.Util.Util
{
	public class StringEscaper : StringParseHelper
	{
		public StringEscaper(string input) : base(input)
		{
		}

		public string Escape(char escapeChar, char[] toEscape)
		{
			return Escape(new String(escapeChar, 1), toEscape);
		}

		public string Escape(string escapeChar, char[] toEscape)
		{
			string res = "";

			// Each pass copies plain text up to the next character in toEscape, then copies that
			// character with an escape in front of it.
			while (!IsEmpty())
			{
				string plain = ReadUntil(toEscape);
				res += plain;
				if (IsEmpty())
				{
					break;
				}

				// If the plain text read in this pass already ends with the escape, it is not added a second
				// time.
				if (!plain.EndsWith(escapeChar))
				{
					res += escapeChar;
				}
				res += Read().ToString();
			}
			return res;
		}
	}
}
