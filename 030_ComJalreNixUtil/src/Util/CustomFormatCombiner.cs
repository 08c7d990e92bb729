using System.Collections.Generic;
using System.Linq;
using System.Text;
using Com.JalreNix.Util.Logging;


namespace Com.JalreNix.Util.Util
{
  // parse a format string where tags are framed by '[' and ']' and combine it
  // with a list of values, substituting tags by values.
  // '[' and ']' that are part of the combined strings can be written doubled '[[' and ']]'
  public class CustomFormatCombiner
  {
    // List of keywords = where to substitute tag by corresponding value
    List<string> _tags = new List<string>();
    // List of combined formatstrings between substitutions
    List<string> _combs = new List<string>();

    char _O;
    char _C;

    private CustomFormatCombiner(string formatstring, char opening = '[', char closing = ']')
    {
      FormatString = formatstring;
      _O = opening;
      _C = closing;
    }

    public string FormatString { get; private set; }

    // List of keywords = where to substitute tag by corresponding value.
    // NEW 1.70 tags need framing "[...]" 
    public string[] Tags { get; private set; }

    // factory method
    public static CustomFormatCombiner ParseFormatString(
      string formatstring,
      char opening = '[',
      char closing = ']',
      string tagprefix = null)
    {
      var result = new CustomFormatCombiner(formatstring, opening, closing);

      // the whole format string equals tag if there is no closing framing char, no framing spaces
      if (formatstring.IndexOf(closing) < 0)
      {
        // if framing spaces present then no tags at all!
        if (formatstring.IndexOfAny(new char[] { ' ', '\t' }) < 0)
        {
          if (!string.IsNullOrEmpty(formatstring))
            result._tags.Add(formatstring);  // if not empty then the whole is tag
          // we need to fill _combs to tags.Count+1, so add empty string
          result._combs.Add(string.Empty);
        }
        else  // no tags at all, Tags empty, Combine = this.FormatString
        {
          result._combs.Add(formatstring);
        }
      }
      else
      {
        result._Parse(tagprefix);
      }
      result.Tags = result._tags.ToArray();
      return result;
    }

    private void _Parse(string tagprefix = null)
    {
      // use TagParser to look up tags and define _tags and _combs accordingly
      var parser = new TagParser(FormatString, new char[0], tagprefix);
      string _preRead = string.Empty;
      // The loop runs until both the pending text and the parser input are used up.
      while (!(string.IsNullOrEmpty(_preRead) && parser.IsEmpty()))
      {
        try
        {
          // _combs holds strings between tags in _tags
          _preRead = _ParseNextTag(parser, _preRead);
        }
        catch (System.Exception ex)
        {
          // exception through means no more delimiters, just finish the job and add the rest...
          // may be WIN error 1326 (login fail) happens with Tags like "[SIP]", because of 
          // a username like "MyUserName[Me]". Need to be excluded by delimiter check.
          string msg = _preRead + parser.Read(0);
          _combs.Add(msg);
          msg = string.Format("Error parsing format string '{0}' (preRead={1})", msg, _preRead);
          Log.Util.Error(ex, msg);
          _preRead = string.Empty;
        }
      }
    }

    private string _ParseNextTag(TagParser parser, string preRead)
    {
      // if preRead != empty then we have to add tag to it!
      var upToTagEnd = parser.ReadUntil(_C);
      // if the last is tagend then (upToTagEnd < _C) is true
      if (parser.IsEmpty())
      {
        _combs.Add(preRead + upToTagEnd);
        return string.Empty;
      }

      // the end-tag character must be appended then...
      char lastEndCandidate = parser.Read();
      // a tag is alnum combination between last occurrence of _O and _C...
      int startIndex = upToTagEnd.LastIndexOf(_O);
      string candidate = _GetTagOrNull(parser, upToTagEnd, startIndex);
      if (candidate == null)  // no tag found and pushed back into buffer
      {
        // A rejected candidate stays literal, with its closing character, and is carried into the
        // next segment.
        preRead += upToTagEnd + lastEndCandidate; // just add and continue loop
        return preRead;
      }
      // tag found, some data among _O and start of tag have to be added to preRead
      if (startIndex > 0)
        preRead += upToTagEnd.Substring(0, startIndex);
      _combs.Add(preRead);
      _tags.Add(candidate);
      // ok, ready for next tag
      return string.Empty;
    }

    // tune TagParser class
    class TagParser : TaggedStringParser
    {
      string _tagprefix;

      public TagParser(string input, char[] toSkip = null, string tagprefix = null) : base(input, toSkip)
      {
        _tagprefix = tagprefix;
      }

      public override string ProcessTagCandidate(string candidate)
      {
        // Blanks reject a candidate only after its first character, since the check is "> 0".
        if (string.IsNullOrEmpty(candidate) || candidate.IndexOfAny(new char[] { ' ', '\t' }) > 0)
          return null;
        // With a prefix set, only tags starting with it, ignoring case, count.
        if (!string.IsNullOrEmpty(_tagprefix) && !candidate.StartsWith(_tagprefix, System.StringComparison.OrdinalIgnoreCase))
          return null;
        return candidate;
      }
    }

    // helper method for _Parse()
    private static string _GetTagOrNull(TagParser parser, string data, int pos)
    {
      if (pos < 0)
        return null;  // no [ => no tag candidate...
      string candidate = data.Substring(pos + 1);
      // the next call uses candidate's valid tag chars to normalize candidates...
      return parser.ProcessTagCandidate(candidate);
    }

    public string Combine(IEnumerable<string> values = null)
    {
      var builder = new StringBuilder();
      var valarray = (values == null) ? new string[] { } : values.ToArray();
      for (int i = 0; i < _combs.Count; i++)
      {
        string combStr = _combs[i];  // one or more chars
        builder.Append(combStr);

        // append the value for the tag with index i
        if (i < Tags.Length && values != null && i < valarray.Length && !string.IsNullOrEmpty(valarray[i]))
          builder.Append(valarray[i]);
      }
      return builder.ToString();
    }
  }
}  // end of ns Com.JalreNix.Util.Util
