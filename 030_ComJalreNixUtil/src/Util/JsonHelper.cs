/*
 * Escapes and unescapes JSON string text, writes flat JSON objects and parses a restricted JSON
 * form into dictionaries. NormalizeForJson turns dictionary values into strings or string arrays,
 * which is the value shape WriteJson expects. WriteJson sends each non-null entry through
 * JsonStringArray or JsonProperty, and both build on EscapeString and JsonRaw. ParsedJSON reads
 * one object, or an array of objects, into Results, with every value kept as a string or string[].
 * Parse failures are thrown inside the parser, caught in Parse, and reported through Error
 * together with the last ParseStatus.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Util
{
	public static class JsonHelper
	{
		// #### A lightweigth partial JSON parser that is
		//      streamable and allows for full error reporting...

		public static string EscapeString( string value )
		{
			// Builds the result one character at a time through Escaped, so "a\"b" becomes a, \"
			// and b, giving a\"b with the quote escaped.
			string escaped = String.Empty;
			StringParseHelper trv = new StringParseHelper( value );
			while ( !trv.IsEmpty() )
			{
				char c = trv.Read();
				escaped += Escaped( c );
			}
			return escaped;
		}

		public static string DeEscapeString( string value )
		{
			// Input without any backslash has nothing to unescape and is returned unchanged.
			if ( !value.Contains( "\\" ) ) return value;
			string un_escaped = String.Empty;
			StringParseHelper trv = new StringParseHelper( value );
			while ( !trv.IsEmpty() )
			{
				char c = trv.Read();
				// A backslash at the very end of the input has no following character, so it is
				// kept as a literal backslash.
				if ( c == '\\' && !trv.IsEmpty() )
				{
					c = trv.Read();
					c = DeEscaped( c );
				}
				un_escaped += c.ToString();
			}
			return un_escaped;
		}

		public static char DeEscaped( char c )
		{
			if ( c == '\"' ) return '\"';
			if ( c == '\\' ) return '\\';
			if ( c == 'n' ) return '\n';
			if ( c == 'r' ) return '\r';
			if ( c == 't' ) return '\t';
			if ( c == 'f' ) return '\f';
			if ( c == 'b' ) return '\b';
			return c;
		}

		/// <summary>
		/// Only these seven characters are escaped; every other character, including other control
		/// characters, is written as it is.
		/// </summary>
		public static string Escaped( char c )
		{
			if ( c == '\"' ) return "\\\"";
			if ( c == '\\' ) return "\\\\";
			if ( c == '\n' ) return "\\n";
			if ( c == '\r' ) return "\\r";
			if ( c == '\t' ) return "\\t";
			if ( c == '\f' ) return "\\f";
			if ( c == '\b' ) return "\\b";
			return c.ToString();
		}

		/// <summary>
		/// Null values are dropped and their keys are added to removed, each key at most once;
		/// strings are kept, enumerables become string[], and any other value becomes its
		/// ToString().
		/// </summary>
		public static Dictionary<string, object> NormalizeForJson( Dictionary<string, object> dict, List<string> removed )
		{
			var normalized = new Dictionary<string, object>();
			foreach ( string key in dict.Keys )
			{
				var val = dict[key];
				if ( val != null )
				{
					// The string test must come first because a string is also IEnumerable and
					// would otherwise be split into single-character strings.
					var simplelist = val is string ? val : _NormalizeList( val );
					normalized[key] = (object)simplelist ?? val.ToString();
					continue;
				}
				if ( !removed.Contains( key ) ) removed.Add( key );
			}
			return normalized;
		}

		/// <summary>
		/// Returns null for a value that is not enumerable, and the caller then falls back to
		/// ToString().
		/// </summary>
		private static string[] _NormalizeList( object obj )
		{
			var a = obj as ArrayList;
			if ( a != null ) return _ForceStrings( a.ToArray() );
			var so = obj as object[];
			if ( so != null ) return _ForceStrings( so );
			var ieo = obj as IEnumerable<object>;
			if ( ieo != null ) return _ForceStrings( ieo );
			var ie = obj as IEnumerable;
			if ( ie != null ) return _ForceStrings( ie );
			return null;
		}

		/// <summary>
		/// Null elements are skipped, so an input of { "a", null } gives a one-element array.
		/// </summary>
		private static string[] _ForceStrings( IEnumerable list )
		{
			var l = new List<string>();
			foreach ( object o in list )
			{
				if ( o == null ) continue;
				l.Add( o.ToString() );
			}
			return l.ToArray();
		}

		private static string[] _ForceStrings( IEnumerable<object> list )
		{
			var l = new List<string>();
			foreach ( object o in list )
			{
				if ( o == null ) continue;
				l.Add( o.ToString() );
			}
			return l.ToArray();
		}

		/// <summary>
		/// Writes into a StringBuilder through a StringWriter and returns the text.
		/// </summary>
		public static string WriteJson( Dictionary<string, object> dict, bool formatted = true ) // also "dense" formatting allowed (default = indented)
		{
			var sb = new StringBuilder();
			var sw = new StringWriter( sb );
			WriteJson( sw, dict, formatted );
			return sb.ToString();
		}

		/// <summary>
		/// Null values are skipped, and a comma is written only before the second and later entries
		/// that are written. With { a="x", b=null, c={"1","2"} } the dense output is
		/// {"a":"x","c":["1","2"]}; formatted output puts each entry on its own line and adds no
		/// indentation.
		/// </summary>
		public static void WriteJson( TextWriter writer, Dictionary<string, object> dict, bool formatted = true ) // also "dense" formatting allowed (default = indented)
		{
			WriteJsonObjectInit( writer, formatted );
			bool first = true;
			foreach ( string key in dict.Keys )
			{
				var val = dict[key];
				if ( val != null )
				{
					if ( first ) first = false;
					else WriteJsonNext( writer, formatted );
					// Only string[] becomes a JSON array; every other value, numbers included, is
					// written as a quoted string of its ToString().
					string prop = (val is string[]) ? JsonStringArray( key, val as string[] ) : JsonProperty( key, val.ToString() );
					WriteJsonProperty( writer, prop );
				}
			}
			WriteJsonObjectExit( writer, formatted );
		}

		/// <summary>
		/// Together with WriteJsonNext and WriteJsonExit, this lets a caller stream several objects
		/// into one JSON array.
		/// </summary>
		public static void WriteJsonInit( TextWriter writer, bool formatted = true )
		{
			if ( formatted ) writer.WriteLine( '[' ); else writer.Write( '[' );
		}

		public static void WriteJsonExit( TextWriter writer, bool formatted = true )
		{
			if ( formatted ) { writer.WriteLine(); writer.WriteLine( ']' ); } else writer.Write( ']' );
		}

		public static void WriteJsonObjectInit( TextWriter writer, bool formatted = true )
		{
			if ( formatted ) writer.WriteLine( '{' ); else writer.Write( '{' );
		}

		/// <summary>
		/// No newline follows '}', so the caller decides what comes after the object.
		/// </summary>
		public static void WriteJsonObjectExit( TextWriter writer, bool formatted = true )
		{
			if ( formatted ) writer.WriteLine();
			writer.Write( '}' );
		}

		public static void WriteJsonNext( TextWriter writer, bool formatted = true )
		{
			if ( formatted ) writer.WriteLine( ',' ); else writer.Write( ',' );
		}

		public static void WriteJsonProperty( TextWriter writer, string content )
		{
			writer.Write( content ); // like JsonProperty( key,value ), or JsonPropertyEsc, JsonPropertyRaw...
		}

		public static string JsonProperty( string name, string value )
		{
			string escvalue = EscapeString( value );
			return JsonRaw( name, String.Format( "\"{0}\"", escvalue ) );
		}

		/// <summary>
		/// The number is written without quotes, so JsonProperty("n", 42) gives "n":42.
		/// </summary>
		public static string JsonProperty( string name, long value )
		{
			string escvalue = EscapeString( value.ToString() );
			return JsonRaw( name, escvalue );
		}

		/// <summary>
		/// The name is escaped and quoted, but the value is inserted as it is, so it must already
		/// be valid JSON text.
		/// </summary>
		public static string JsonRaw( string name, string escaped )
		{
			string escname = EscapeString( name );
			return String.Format( "\"{0}\":{1}", escname, escaped );
		}

		/// <summary>
		/// An empty array gives "name":[].
		/// </summary>
		public static string JsonStringArray( string name, string[] stringarray )
		{
			var sb = new StringBuilder( "[" );
			bool first = true;
			for ( int i = 0; i < stringarray.Length; i++ )
			{
				if ( first ) first = false; else sb.Append( ',' );
				string valuestr = stringarray[i];
				string escvalue = EscapeString( valuestr );
				sb.Append( String.Format( "\"{0}\"", escvalue ) );
			}
			sb.Append( ']' );
			string escaped = sb.ToString();
			return JsonHelper.JsonRaw( name, escaped );
		}

		/// <summary>
		/// Reads input of the form {...} or [{...},{...}]; each object becomes one dictionary in
		/// Results.
		/// </summary>
		public class ParsedJSON
		{
			private IEqualityComparer<string> _comparer;
			/// <summary>
			/// ParseStatus records the stage reached, and the error message includes it.
			/// </summary>
			public enum State { Done, readArray, readObject, readProperty, readKey, readValue, Error }

			public List<Dictionary<string, object>> Results { get; private set; }
			public string Error { get; private set; }
			public State ParseStatus { get; private set; }
			public string InitialJSON { get; private set; }
			public StringParseHelper Json { get; private set; }
			/// <summary>
			/// When true, text left over after the top-level value only logs a warning; when false,
			/// it makes the parse fail.
			/// </summary>
			public bool AllowOverflow { get; set; }

			public ParsedJSON( string json, IEqualityComparer<string> comparer = null )
			{
				AllowOverflow = true; // default
				Results = new List<Dictionary<string, object>>();
				Error = String.Empty;
				InitialJSON = json;
				Json = new StringParseHelper( json );
				ParseStatus = State.Done;
				_comparer = comparer;
			}

			/// <summary>
			/// Returns true when parsing failed, that is when the parse did not reach Done or Error
			/// is set.
			/// </summary>
			public bool Parse()
			{
				try
				{
					_ParseJSON();
				}
				catch ( Exception e )
				{
					// The position is the initial length minus the length of Json.Input.
					int initiallen = InitialJSON.Length;
					int left = Json.Input.Length;
					Error = String.Format( "Error parsing JSON at position {0} of {1}: {2} ({3})",
						( initiallen - left ),
						initiallen,
						ILog.GetInnerExceptionsString( e ),
						ParseStatus );
				}
				// A leftover-text error thrown after Done was set still counts as a failure,
				// because Error is non-empty.
				return ( ParseStatus != State.Done || !String.IsNullOrEmpty( Error ) );
			}

			/// <summary>
			/// Each new dictionary uses the optional key comparer and is added to Results before it
			/// is filled.
			/// </summary>
			private Dictionary<string, object> _NextObject()
			{
				Dictionary<string, object> o;
				if ( _comparer != null )
					o = new Dictionary<string, object>( _comparer );
				else
					o = new Dictionary<string, object>();
				Results.Add( o );
				return o;
			}

			private void _ThrowError( string error )
			{
				throw new Exception( error ); // ~VERY~ important, so caught at top level and returns Error!!
			}

			private void _ParseJSON()
			{
				char c = Json.Peek();
				if ( c == '{' )
				{
					_ParseObject( _NextObject() );
				}
				else if ( c == '[' )
				{
					_ParseArray();
				}
				else
				{
					_ThrowError( "'[' or '{' expected" );
				}
				char last = Json.Peek();
				// Done is set before the leftover check, so an error thrown from that check
				// reports the status Done.
				ParseStatus = State.Done;
				int left = Json.Left();
				if ( left > 0 ) {
					if ( AllowOverflow )
						Log.Util.WarnFormat( "JSON decode overflow: {0} characters left, starting with '{1}'!", left, last );
					else _ThrowError( $"{left} unexpected characters left, starting with '{last}'" );
				}
			}

			private void _ParseArray()
			{
				ParseStatus = State.readArray;
				Json.ReadNext( '[' ); // first '['
				// Elements are parsed only when '[' is followed by '{', so "[]" yields no objects;
				// after each object, a following ',' continues the loop.
				for ( bool more = (Json.Peek() == '{'); more; more = Json.TryReadNext( ',' ) ) // loop until ','
				{
					_ParseObject( _NextObject() ); // each time NEXT object...
					ParseStatus = State.readArray;
				}
				Json.ReadNext( ']' );
			}

			private void _ParseObject( Dictionary<string, object> obj )
			{
				ParseStatus = State.readObject;
				Json.ReadNext( '{' ); // first '{'
				// When the next character is '}', the object is taken as empty.
				for ( bool more = (Json.Peek() != '}'); more; more = Json.TryReadNext( ',' ) ) // loop until ','
				{
					_ParseProperty( obj ); // each time NEW pair)...
					ParseStatus = State.readObject;
				}
				Json.ReadNext( '}' );
			}

			private void _ParseProperty( Dictionary<string, object> obj )
			{
				// readProperty status...
				ParseStatus = State.readProperty;
				string key = _ReadKey();
				ParseStatus = State.readProperty;
				Json.ReadNext( ':' );
				object value = _ReadValue();
				ParseStatus = State.readProperty;
				// A key that repeats within one object makes Add throw, and Parse reports that as
				// Error.
				obj.Add( key, value );
			}

			private string _ReadKey()
			{
				ParseStatus = State.readKey;
				return _ReadStringValue();
			}

			private object _ReadValue()
			{
				ParseStatus = State.readValue;
				object value;
				char c = Json.Peek();
				if ( c == '"' )
				{
					value = _ReadStringValue();
				}
				else if ( c == '[' )
				{
					value = _ReadStringArrayValue();
				} else
				{ // there are not next object value collections!
					// Numbers, true, false and null are kept as trimmed text, so 42 becomes "42"
					// and null becomes the string "null".
					value = _ReadRawValue( '}' );
				}
				return value;
			}

			private string[] _ReadStringArrayValue()
			{
				Json.ReadNext( '[' ); // first '['
				var io = new List<string>();
				char c = Json.Peek();
				// Whether elements are read as quoted or raw is decided by the character peeked
				// before the loop.
				for ( bool more = !(c==']'); more; more = Json.TryReadNext( ',' ) ) // loop until ',' or ']'
				{
					string v;
					if ( c == '"' ) v = _ReadStringValue();
					else v = _ReadRawValue( ']' );
					io.Add( v ); // silent
				}
				Json.ReadNext( ']' );
				return io.ToArray();
			}

			/// <summary>
			/// The value is the text before the nearest ',' or end character; it is an error when
			/// neither is found or when the value is empty.
			/// </summary>
			private string _ReadRawValue( char end )
			{
				char[] signs = new char[] { ',', end };
				int indi = Json.IndexOfAny( signs ); // first ',' or final '}'
				if ( indi < 0 ) _ThrowError( "end of number or symbol value missing" );
				else if ( indi == 0 ) _ThrowError( "empty number or symbol value" );
				return Json.Read( indi ).Trim();
			}

			private string _ReadStringValue()
			{
				Json.ReadNext( '"' ); // first '"'
				string s = String.Empty;
				// Reading stops at an unescaped quote or at a (char)0, and escapes are decoded
				// with DeEscaped.
				for ( char c = Json.Read(); c != '\"' && c != (char)0; c = Json.Read() ) // next '"'
				{ // until EOF or next '"' !
					if ( c == '\\' && !Json.IsEmpty() )
					{
						c = Json.Read(); // skip escape
						c = JsonHelper.DeEscaped( c );
					}
					s += c.ToString();
				}
				return s;
			}
		}

		/// <summary>
		/// The result of Parse is not returned here, so callers check Error or ParseStatus on the
		/// returned object.
		/// </summary>
		public static ParsedJSON ParseJSON( string json, IEqualityComparer<string> comparer = null )
		{
			var o = new ParsedJSON( json, comparer ); o.Parse(); return o;
		}
	}
}
