/*
 * Collects text through a chained fluent interface and renders it, with an optional size limit
 * past which further appends are counted as skipped instead of stored. The format overloads in
 * IReport run String.Format and pass the result to the abstract Append(string) and
 * AppendLine(string). ReportBase routes those calls to _CheckAppend, which each concrete class
 * implements by testing IsOffLimits and then calling _DoAppend. Report keeps a single
 * StringBuilder and counts append calls, while LineReport keeps a list of lines, treats the last
 * entry as the open line, and counts lines.
 */
using System;
using System.Text;

namespace Com.JalreNix.Util.Util
{
	public abstract class IReport
	{
		// fascade-patterns of Class-Logging stuff...
		public override string ToString()
		{
			return ToFormatted();
		}

		public abstract string ToFormatted();

		public virtual IReport Append( string format, Object arg0 )
		{
			return Append( String.Format( format, arg0 ) );
		}

		public virtual IReport Append( string format, Object arg0, Object arg1 )
		{
			return Append( String.Format( format, arg0, arg1 ) );
		}

		public virtual IReport Append( string format, Object arg0, Object arg1, Object arg2 )
		{
			return Append( String.Format( format, arg0, arg1, arg2 ) );
		}

		public virtual IReport Append( string format, params Object[] args )
		{
			return Append( String.Format( format, args ) );
		}

		public virtual IReport AppendLine( string format, Object arg0 )
		{
			string s = String.Format( format, arg0 );
			return AppendLine( s );
		}

		public virtual IReport AppendLine( string format, Object arg0, Object arg1 )
		{
			string s = String.Format( format, arg0, arg1 );
			return AppendLine( s );
		}

		public virtual IReport AppendLine( string format, Object arg0, Object arg1, Object arg2 )
		{
			string s = String.Format( format, arg0, arg1, arg2 );
			return AppendLine( s );
		}

		public virtual IReport AppendLine( string format, params Object[] args )
		{
			string s = String.Format( format, args );
			return AppendLine( s );
		}

		public abstract void AddToFormatted( StringBuilder result );
		public abstract int GetCount();
		public abstract int GetSize();

		public abstract IReport Append( string text );
		public abstract IReport AppendLine();
		public abstract IReport AppendLine( string text );
	}

	public abstract class ILimitedReport : IReport
	{
		protected abstract bool IsOffLimits();
		public abstract int GetSkipped();
		public abstract int GetSkippedSize();
	}

	public abstract class ReportBase : ILimitedReport
	{
		protected int count;
		protected int size;
		/// <summary>
		/// A limit of zero or less turns the limit off. size counts appended characters but not
		/// line breaks, and skipped and skippedSize count the refused pieces and their characters.
		/// </summary>
		protected int limit;
		protected int skipped;
		protected int skippedSize;

		protected abstract void _DoAppend( string text, bool eol = false );
		protected abstract void _CheckAppend( string text, bool eol = false );

		public ReportBase( int limit = 0 )
		{
			count = 0;
			size = 0;
			this.limit = limit;
			skipped = 0;
			skippedSize = 0;
		}

		protected override bool IsOffLimits()
		{
			// The comparison is strict and runs before an append, so the append that crosses the
			// limit is still stored whole. With limit 10, appending 8 and then 8 characters stores
			// both (size 16), and only the third append is skipped.
			return ( limit > 0 && limit < size );
		}

		public override int GetSkipped()
		{
			return skipped;
		}

		public override int GetSkippedSize()
		{
			return skippedSize;
		}

		public override string ToFormatted()
		{
			var sb = new StringBuilder();
			AddToFormatted( sb );
			return sb.ToString();
		}

		public override int GetCount()
		{
			return count;
		}

		public override int GetSize()
		{
			return size;
		}

		public override IReport Append( string text )
		{
			_CheckAppend( text );
			return this;
		}

		public override IReport AppendLine()
		{
			_CheckAppend( "", true );
			return this;
		}

		public override IReport AppendLine( string text )
		{
			// A null or empty text adds nothing, not even a line break, so a blank line needs
			// AppendLine() with no argument.
			if ( !String.IsNullOrEmpty( text ) ) _CheckAppend( text, true );
			return this;
		}
	}

	public class Report : ReportBase
	{
		protected StringBuilder data;

		public Report( int limit = 0 ) : base( limit )
		{
			data = new StringBuilder();
		}

		protected override void _DoAppend( string text, bool eol = false )
		{
			// count rises once per stored call and size rises by text.Length, so the line break
			// added for eol is not counted in size.
			if ( eol ) data.AppendLine( text ); else data.Append( text );
			count++;
			size += text.Length;
		}

		protected override void _CheckAppend( string text, bool eol = false )
		{
			if ( IsOffLimits() )
			{
				skipped++;
				skippedSize += text.Length;
				return;
			}
			_DoAppend( text, eol );
		}

		public override void AddToFormatted( StringBuilder result )
		{
			result.Append( data.ToString() );
		}

		public override string ToFormatted()
		{
			// Returns the builder's text directly instead of going through AddToFormatted.
			return data.ToString();
		}
	}

	public class LineReport : ReportBase
	{
		private static string[] SEP = new string[] { Environment.NewLine };
		protected System.Collections.Generic.List<string> data;

		public LineReport( int limit = 0 ) : base( limit )
		{
			data = new System.Collections.Generic.List<string>();
		}

		/// <summary>
		/// Returns the index of the last entry, which is the line still being filled, and first
		/// creates an empty entry if the list is empty.
		/// </summary>
		private int _GetCurrentLine() {
			int l1 = data.Count;
			if ( l1 == 0 )
			{
				data.Add("");
				l1++;
			}
			return ( l1 - 1 );
		}

		protected override void _DoAppend( string text, bool eol = false )
		{
			if ( !String.IsNullOrEmpty( text ) ) {
				int cl = _GetCurrentLine();
				string l = data[cl] + text;
				data[cl] = l;
				size += text.Length;
			}
			// A finished line is closed by adding a new empty open line. On an empty list, an eol
			// with empty text only creates that open line, so no blank line results.
			if ( eol && !text.EndsWith( Environment.NewLine, StringComparison.Ordinal ) ) {
				data.Add("");
			}
		}

		protected override void _CheckAppend( string text, bool eol = false )
		{
			text = StrHelper.NormalizeLinebreaks( text );
			// Each piece except the last is stored as a completed line, and the last piece takes
			// the caller's eol. For example, Append("a\nb") stores "a" as finished and leaves "b"
			// open, while AppendLine("x\n") splits into "x" and "", stores "x" as finished and
			// stops at the empty tail, so no extra blank line is added.
			string[] lines = text.Split( '\n' );
			int max = lines.Length;
			for ( int i=0; i < max; i++ )
			{
				string l = lines[i];
				// The limit is tested for each line, so a single multi-line append can be partly
				// stored, and skipped counts lines here, not calls.
				if ( IsOffLimits() )
				{
					skipped++;
					skippedSize += l.Length;
					continue; // ok, other lines may still work...
				}
				if ( i < ( max-1 ) ) { // multilines
					_DoAppend( l, true ); continue;
				}
				if ( l.Length == 0 && max > 1 ) break; // last line is empty => just skip
				_DoAppend( l, eol ); // no more lines...
			}
		}

		/// <summary>
		/// Subclasses can override this to decorate each rendered line; the base version returns
		/// the line unchanged.
		/// </summary>
		protected virtual string FormatLine( string content )
		{
			return content;
		}

		public override void AddToFormatted( StringBuilder result )
		{
			int c = GetCount();
			for ( int i=0; i < c; i++ )
			{
				string l = data[i];
				// Each line is written through FormatLine followed by a newline, and the last
				// counted line is dropped when it is empty. For example, AppendLine("a") followed
				// by AppendLine() leaves data as ["a","",""], GetCount returns 2, and only "a" is
				// written.
				if ( i == ( c-1 ) && String.IsNullOrEmpty( l ) ) break;
				result.AppendLine( FormatLine( l ) );
			}
		}

		/// <summary>
		/// Counts stored lines rather than calls, leaving out the trailing open line while it is
		/// still empty.
		/// </summary>
		public override int GetCount()
		{
			int l = data.Count;
			if ( l <= 0 ) return 0;
			if ( String.IsNullOrEmpty( data[l-1] ) ) return ( l-1 ); // cut final empty line if present at end...
			return l;
		}
	}
}
