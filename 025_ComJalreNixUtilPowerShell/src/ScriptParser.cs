/*
 * Reads the first lines of a script, given as a file or a string, looking for comment lines that
 * start with a configured tag and declare parameters, and builds a ParseResult holding one
 * AnalyzedParameter per new parameter name. The tag strings and line limit come from the
 * constructor. _AnalyzeScript strips the leading tag and then calls _Parse, which uses
 * _ParseValue, three times in a fixed order: parameter name, then type with an optional bracketed
 * argument, then description. The two Merge methods combine results by filling fields that are
 * still empty from another result.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Com.JalreNix.Util.Logging;


namespace Com.JalreNix.Util.PowerShell
{
	public class ScriptParser
	{
		/// <summary>
		/// Basic result record for a parameter in a script.
		/// </summary>
		public class AnalyzedParameter
		{
			public string ParameterName { get; set; }
			public string Description { get; set; }
			public int Order { get; set; }

			public string Type { get; set; }
			public string TypeParam { get; set; }
			public string DefaultValue { get; set; }
			public string DefaultValueType { get; set; }

			public List<string> ForParameterSets { get; set; }
			public bool Mandatory { get; set; }
			public List<string> MandatoryForParamSets { get; set; }

			public string ValidateSet { get; set; }
			public List<string> DALVIRENDisplay { get; set; }
			public List<string> DALVIRENDisplayValues { get; set; }
			public string DALVIRENChoiceName { get; set; }

			public bool ValidateIgnoreCase { get; set; }
			public int ValidateRangeMin { get; set; }
			public int ValidateRangeMax { get; set; }
			public string ValidatePattern { get; set; }
			public int ValidatePatternOptions { get; set; }
			public int ValidateLengthMin { get; set; }
			public int ValidateLengthMax { get; set; }


			/// <summary>
			/// Order defaults to -1, which Merge treats as "not set". Every string starts empty and
			/// every list starts allocated, so callers never meet null here.
			/// </summary>
			public AnalyzedParameter(string name = "", string desc = "", int order = -1, string type = "")
			{
				ParameterName = name;
				Description = desc;
				Order = order;
				Type = type;
				TypeParam = "";

				DefaultValue = "";
				DefaultValueType = "";

				ForParameterSets = new List<string>();

				Mandatory = false;
				MandatoryForParamSets = new List<string>();

				ValidateSet = "";
				DALVIRENDisplay = new List<string>();
				DALVIRENDisplayValues = new List<string>();
				DALVIRENChoiceName = "";

				ValidateIgnoreCase = true;
				ValidatePattern = "";
				ValidatePatternOptions = (int)0;
				ValidateRangeMin = 0;
				ValidateRangeMax = 0;
				ValidateLengthMin = 0;
				ValidateLengthMax = 0;
			}

			public string SetValidateSet(IEnumerable<string> values)
			{
				// An empty sequence gives an empty string, which Merge treats as "no set".
				ValidateSet = string.Join("\n", values);
				return ValidateSet;
			}

			public bool HasValidateRange()
			{
				// Zero in both bounds means "no range", so a real range of 0..0 cannot be told
				// apart from none.
				return ValidateRangeMin != 0 || ValidateRangeMax != 0;
			}

			/// <summary>
			/// The first call sets both bounds. Later calls only narrow the range: with 1..10
			/// stored, adding 5..20 keeps 5..10.
			/// </summary>
			public void AddValidateRange(int min, int max)
			{
				var noRangeYet = !this.HasValidateRange ();
				if (noRangeYet || min > ValidateRangeMin) { ValidateRangeMin = min; }
				if (noRangeYet || max < ValidateRangeMax) { ValidateRangeMax = max; }
			}

			public bool HasValidateLength()
			{
				return ValidateLengthMin != 0 || ValidateLengthMax != 0;
			}


			/// <summary>
			/// Copies only Description, Order, Type, ValidateSet and the choice name from other,
			/// and only where this instance still has an empty value or a negative Order.
			/// </summary>
			internal void Merge(AnalyzedParameter other)
			{
				Log.DALVIREN.DbgAssertFormat(ParameterName.Equals(other.ParameterName, StringComparison.OrdinalIgnoreCase),
					"Merged parameters have different names: {0} <> {1}",
					ParameterName, other.ParameterName);

				if (string.IsNullOrEmpty(Description)) { Description = other.Description; }
				if (Order < 0) { Order = other.Order; }
				if (string.IsNullOrEmpty(Type)) { Type = other.Type; }
				if (string.IsNullOrEmpty(ValidateSet)) { ValidateSet = other.ValidateSet; }
				if (string.IsNullOrEmpty(DALVIRENChoiceName)) { DALVIRENChoiceName = other.DALVIRENChoiceName; }
			}
		}


		public class ParseResult
		{
			public bool IsFunctionScript = false;
			public string DefaultParameterSet = "";
			public string FilePath = "";
			public string Description = "";
			public string Synopsis = "";
			public string Component = "";
			public string Notes = "";
			public string Version = "";


			public ParseResult(string name = "")
			{
				Name = name;
				// Keys compare ignoring case, so "Path" and "path" are one parameter, both here
				// and in the duplicate check in _AnalyzeScript.
				Parameters = new Dictionary<string, AnalyzedParameter>(StringComparer.OrdinalIgnoreCase);
				ParameterSets = new List<string>();
				OutputTypes = new List<string>();
				RequiredPSVersion = null;
			}

			public string Name { get; private set; }
			public Version RequiredPSVersion { get; set; }

			public List<string> ParameterSets { get; private set; }
			public IDictionary<string, AnalyzedParameter> Parameters { get; private set; }
			public List<string> OutputTypes { get; private set; }

			/// <summary>
			/// Existing text values here win over other's, but a non-null RequiredPSVersion from
			/// other replaces this one, and IsFunctionScript becomes true if either result has it
			/// set.
			/// </summary>
			public void Merge(ParseResult other)
			{
				if (string.IsNullOrEmpty(Name)) { Name = other.Name; }
				if (!(other.RequiredPSVersion is null)) { RequiredPSVersion = other.RequiredPSVersion; }
				if (other.IsFunctionScript) { IsFunctionScript = true; }

				if (string.IsNullOrEmpty(Description)) { Description = other.Description; }
				if (string.IsNullOrEmpty(Synopsis)) { Synopsis = other.Synopsis; }
				if (string.IsNullOrEmpty(Notes)) { Notes = other.Notes; }

				if (string.IsNullOrEmpty(Component)) { Component = other.Component; }

				foreach (var op in other.Parameters.Keys)
				{
					if (Parameters.ContainsKey(op))
					{
						Parameters[op].Merge(other.Parameters[op]);
					}
					else
					{
						// Parameters not yet present are stored as the same instance other holds,
						// so later changes show in both results.
						Parameters[op] = other.Parameters[op];
					}
				}

				if (string.IsNullOrEmpty(Version)) { Version = other.Version; }
				foreach (var op in other.OutputTypes)
				{
					// Output types are added only if no case-insensitive match is already in the
					// list.
					if (!OutputTypes.Contains(op, StringComparer.OrdinalIgnoreCase))
					{
						OutputTypes.Add(op);
					}
				}
			}
		}


		/// <summary>
		/// The parameterless constructor leaves the tag strings null and _MaxLines zero, so
		/// analysis needs the tags set through the other constructor.
		/// </summary>
		private int _MaxLines;
		private string _STR_TAG;
		private string _STR_PARAM;
		private string _STR_TYPE;
        private string _STR_DESC;

		public ScriptParser()
		{
		}
		public ScriptParser(string tag_tag
			, string tag_parameter
			, string tag_type
			, string tag_description
			, int maxlines = 20)
		{
			_MaxLines = maxlines;
			_STR_TAG = tag_tag;
			_STR_PARAM = tag_parameter;
			_STR_TYPE = tag_type;
			_STR_DESC = tag_description;
		}


		/// <summary>
		/// Returns null for an empty name or a missing file. Read errors are logged and rethrown.
		/// FilePath is filled only on this path.
		/// </summary>
		public virtual ParseResult AnalyzeScriptFile(string FileName)
		{
			try
			{
				if (string.IsNullOrEmpty(FileName)) { return (null); }
				if (!File.Exists(FileName)) { return (null); }
				using (var sr = new StreamReader(FileName))
				{
					var pr = _AnalyzeScript(sr);
					pr.FilePath = FileName;
					return pr;
				}
			}
			catch (Exception ex)
			{
				Log.Util.ErrorFormat(ex, "Error reading script {0}", FileName);
				throw;
			}
		}


		/// <summary>
		/// Returns null for null or empty text. The result keeps an empty FilePath.
		/// </summary>
		public virtual ParseResult AnalyzeScriptString(string Script)
		{
			try
			{
				if (string.IsNullOrEmpty(Script)) { return (null); }
				var ss = new StringReader(Script);
                return _AnalyzeScript(ss);
			}
			catch (Exception ex)
			{
				Log.Util.Error(ex, "Error reading script string");
				throw;
			}
		}


		private enum ValueType
		{
			WordType = 0,
			LineType = 1,
			ParamType = 2
		}


		/// <summary>
		/// Returns the index of the last character before the first space or '('. For "int(5) x",
		/// the space gives 5 and '(' gives 2, so 2 is returned and the type is "int". With neither
		/// character present, the whole line is the type.
		/// </summary>
		private static int _GetTagEnd(string line)
		{
			// End of Type is determined  by space or (
			var e1 = line.IndexOf(' ') - 1;
			var e2 = line.IndexOf('(') - 1;
			if (line.IndexOf(' ') < 0 && line.IndexOf('(') < 0) { return (line.Length - 1); }
			if (e1 < 0) { return (e2); }
			if (e2 < 0) { return (e1); }
			return Math.Min(e1, e2);
		}


		/// <summary>
		/// Fills value, and for ParamType also param, then returns what is left of the line for the
		/// next tag. For "string(20) The name", ParamType gives value "string", param "20" and the
		/// remainder "The name".
		/// </summary>
		private static string _ParseValue(string line, ref string value, ref string param, ValueType vt)
		{
			switch (vt)
			{
				case ValueType.WordType:
					{
						var endtype = line.IndexOf(' ');
						// The line was trimmed by the caller, so a space is never at index 0, and
						// a missing space takes the whole line as the word.
						if (endtype > 0)
						{
							value = line.Substring(0, endtype).Trim();
							line = line.Substring(endtype + 1).TrimStart();
						}
						else
						{
							value = line.Trim();
							line = "";
						}
						return (line);
					}

				case ValueType.ParamType:
					{
						var endtype = _GetTagEnd(line);
						if (endtype > 0)
						{
							value = line.Substring(0, endtype + 1).Trim();
							line = line.Substring(endtype + 1).TrimStart();
							var end = line.IndexOf(')');
							// A bracketed argument is taken only if '(' is the first character
							// after the type and a ')' follows.
							if (line.StartsWith("(") && end > 0)
							{
								param = line.Substring(1, end - 1).Trim();
								line = line.Substring(end + 1).TrimStart();
							}
						}
						return (line);
					}

				case ValueType.LineType:
					{
						value = line;
						line = "";
						return (line);
					}
				default:
					{
						return line;
					}
			}
		}


		private string _Parse(string line, string tag, ref string value, ref string param, ValueType vt = ValueType.WordType)
		{
			// If the tag does not match, the line and value are left unchanged, so a missing type
			// tag lets the description tag be tried on the same text.
			if (line.StartsWith(tag, StringComparison.OrdinalIgnoreCase))
			{
				line = line.Substring(tag.Length).TrimStart();
				line = _ParseValue(line, ref value, ref param, vt);
			}
			return line;
		}


		private ParseResult _AnalyzeScript(TextReader Script)
		{
			var result = new ParseResult();
			// cnt becomes the Order of each stored parameter, counting from 1 among accepted
			// parameters only.
			var cnt = 1;
			var lc = 0;
			var line = Script.ReadLine();
			var stop = false;
			while ((!stop) && (line != null))
			{
				var p = String.Empty; var d = String.Empty; var t = String.Empty; var tp = String.Empty;
				// Leading whitespace is removed so that indented tag lines are still recognised.
				line = line.TrimStart();

				if (line.StartsWith(_STR_TAG, StringComparison.OrdinalIgnoreCase))
				{
					line = line.Substring(_STR_TAG.Length).TrimStart();

					// parameter is word up to space
					line = _Parse(line, _STR_PARAM, ref p, ref tp);

					// if no new parameter => skip line
					if ((!string.IsNullOrWhiteSpace(p)) && (!result.Parameters.ContainsKey(p)))
					{
						// type is word up to space or (
						line = _Parse(line, _STR_TYPE, ref t, ref tp, ValueType.ParamType);

						// description is the rest
						line = _Parse(line, _STR_DESC, ref d, ref tp, ValueType.LineType);

						// store
						var ap = new AnalyzedParameter(p, d, cnt, t);
						ap.TypeParam = tp;
						// cnt only advances when a parameter is stored, so skipped lines leave no
						// gaps in Order.
						cnt++;
						// Add cannot throw here because ContainsKey was checked just before. A
						// repeated name, compared ignoring case, keeps its first declaration.
						result.Parameters.Add(p, ap);
					}
				}

				if (lc++ > _MaxLines) { stop = true; }
				else { line = Script.ReadLine(); }
			}

			return result;
		}
	}
}
