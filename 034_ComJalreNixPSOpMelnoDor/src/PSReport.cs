/*
 * Builds the text of PowerShell output with a cap on text length and an optional line width. The
 * byLine flag picks one of two report classes, which GetReport then exposes. ToString returns the
 * plain text, and ToStringDbg adds a count headline. Both classes cut oversize text after a
 * warning line and split long text into width-sized pieces; WidthReport writes the pieces into the
 * buffer itself, while WidthLineReport passes each piece to its base class.
 */
using System;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.PSOp.MelnoDor
{
    class PSReport
    {
        public static string LimitMessage(int len, int limit)
        {
          return $"!!!Cutting enormous {len} character output to {limit} characters!!!";
        }
        /// <summary>
        /// The fields must be set before _CreateReport runs, because it reads all three.
        /// </summary>
        public PSReport(int maxSize, int maxWidth, bool byLine)
        {
            _byLine = byLine;
            _maxSize = maxSize;
            _maxWidth = maxWidth;
            _Local = _CreateReport();
        }
  
       private IReport _CreateReport()
        {
          if (_byLine)
            return new WidthLineReport(_maxSize, _maxWidth);
          else
            return new WidthReport(_maxSize, _maxWidth);
        }

       public IReport GetReport()
        {
            return _Local;
        }

        public override string ToString()
        {
            return ToStringDbg(false);
        }

        /// <summary>
        /// A report with a count of 3 gives "[LOCAL(3)]:" followed by a newline.
        /// </summary>
        private string _dbgHeadline(string key, IReport rep)
        {
            return $"[{key}({rep.GetCount()})]:" + Environment.NewLine;
        }

        public string ToStringDbg(bool dbg = true)
        {
            string desc = "";

            if (dbg)
                desc += _dbgHeadline("LOCAL", GetReport());
            desc += GetReport().ToString();
            return desc;
        }

        public int GetCount()
        {
            return GetReport().GetCount();
        }
    
        IReport _Local;

        // Text is broken up into lines of at most the given width.
        public class WidthReport : Report
        {

          public WidthReport(int limit = 0, int width = 0) : base(limit)
          {
              this.width = width;
          }

          /// <summary>
          /// Text longer than limit is preceded by a LimitMessage line, cut to its first limit
          /// characters and forced to end its line. For example, 5000 characters with a limit of
          /// 1000 give the message line and then 1000 characters.
          /// </summary>
          protected override void _CheckAppend(string text, bool eol = false)
          {
             if (text.Length > limit)
             {
               base._CheckAppend(PSReport.LimitMessage(text.Length, limit), true);
               text = text.Substring(0, limit);
               eol = true;
             }
             base._CheckAppend(text, eol);
          }

          protected override void _DoAppend(string text, bool eol = false)
          {
              int sz = text.Length;
              // Text that fits, any width of zero or less, and text that already holds line breaks
              // all go to the base class unchanged.
              if (width <= 0 || sz <= width || text.Contains(Environment.NewLine))
              {
                base._DoAppend(text, eol);
                return; // Nothing to do
              }

              // Sneaky internal doing the newline at width.
              count = count+1;

              // The pieces bypass base._DoAppend, so this method itself adds one to count for the
              // whole text and the full length to size.
              size = size + sz;

              int start = 0;

              while (start < sz)
              {
                // Every piece except the last ends with a line break, and the last one does only
                // if eol is set. With width 4, "abcdefghij" becomes "abcd", "efgh" and then "ij".
                if (start+width < sz)
                {
                  string txt1 = text.Substring(start, width);
                  data.AppendLine(txt1);
                }
                else
                {
                  string txt2 = text.Substring(start);
                  if (eol)
                    data.AppendLine(txt2);
                  else
                    data.Append(txt2);
                }   
                start = start + width;
              }              
          }

          protected int width;
        }

        // Text is broken up into lines of at most the given width.
        public class WidthLineReport : LineReport
        {

          public WidthLineReport(int limit = 0, int width = 0) : base(limit)
          {
              this.width = width;
          }

          protected override void _CheckAppend(string text, bool eol = false)
          {
             if (text.Length > limit)
             {
               base._CheckAppend(PSReport.LimitMessage(text.Length, limit), true);
               text = text.Substring(0, limit);
               eol = true;
             }
             base._CheckAppend(text, eol);
          }

          protected override void _DoAppend(string text, bool eol = false)
          {
              int sz = text.Length;
              // Unlike WidthReport, text with embedded newlines is still split here.
              if (width <= 0 || sz <= width)
              {
                base._DoAppend(text, eol);
                return; // Nothing to do
              }

              int start = 0;

              while (start < sz)
              {
                // Each piece is a separate base._DoAppend call: pieces before the last with eol
                // true, and the last with the caller's eol.
                if (start+width < sz)
                {
                  string txt1 = text.Substring(start, width);
                  base._DoAppend(txt1, true);
                }
                else
                {
                  string txt2 = text.Substring(start);
                  base._DoAppend(txt2, eol);
                }   
                start = start + width;
              }              
          }

          protected int width;
        }

        bool _byLine;
        int  _maxSize;
        int  _maxWidth;
    }
}
