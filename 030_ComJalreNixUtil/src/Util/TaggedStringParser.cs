namespace Com.JalreNix.Util.Util
{
	// Example of string for TaggedStringParser: "Hello[Green|Red|Blue]How are you?"
	public class TaggedStringParser : StringParseHelper, ITaggedParseHelper
	{
		/// <summary>
		/// toSkip is passed to the base parser unchanged. A null value keeps the base class
		/// default.
		/// </summary>
		public TaggedStringParser(string input, char[] toSkip = null) : base(input, toSkip)
		{
		}

		public string TryReadTag(char opening = '[', char closing = ']')
		{
			if (Peek() != opening)
			{
				return null;
			}
			// The closing character is searched from the start of the remaining input. If it is
			// missing, the input is not consumed and null is returned.
			var idx = IndexOf(closing, 0);
			if (idx < 0)
			{
				return null;
			}
			// With "[Red]x" the closing bracket is at index 4, so the tag text is "Red".
			var sub = Input.Substring(1, idx-1);
			var res = ProcessTagCandidate(sub);
			// Only an accepted tag consumes input, so a rejected candidate leaves the parser where
			// it was.
			if (res != null)
			{
				Read(idx+1);
			}
			return res;
		}

		// return null, if string is not a valid enry
		// return arbitrary string as a replacement
		public virtual string ProcessTagCandidate(string candidate)
		{
			return candidate;
		}
	}
}
