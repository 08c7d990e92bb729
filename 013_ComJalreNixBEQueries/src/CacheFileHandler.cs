/*
 * Reads, writes, locates and deletes the files behind cached selections and choice lists. Choice
 * selections use text files named from the choice name in the choices folder, one entry per line
 * with an optional key/display split on a separator character. Other selections use
 * QueryCache_<ID>.json files in the query cache folder holding key/display pairs. Public methods
 * pick the folder and file name through _getCacheFolder and _toBaseFileName, then call the text or
 * JSON overload of _ReadFromFile or _TryWriteToFile. Reads throw on missing or oversized files,
 * while writes and deletions log failures and report them to the optional event logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Com.JalreNix.Util.Logging;

using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.MSGraph;
using Com.JalreNix.Util.Util;

using Folderpath = System.String;
using Filename = System.String;

namespace Com.JalreNix.BE.Queries
{
	// Handles both, query cache files and DALVIREN choice files
	// query cache file names are derived from the selection id while #DALVIREN choice files from the choice name (after valid name substitutions).
	// Choice files are plain text (<name>.txt), with one line per choice list entry; query cache files (QueryCache_<id>.json) use JSON format.
	internal class CacheFileHandler
	{
		private string myChoicesFolder;
		private string myQueryCacheFolder;

		/// <summary>
		/// Maximum size in bytes a file may have to be read; larger files make _ReadFromFile throw.
		/// </summary>
		private long myCacheFileLimit = 0;

		private ServiceEventLogger myEventlogger;

		public CacheFileHandler(AppEnv env, ServiceEventLogger eventlogger = null)
		{
			// QueryCacheMaxMB falls back to ChoiceFileMaxMB, which falls back to the default; the
			// value in megabytes is then turned into bytes, so 10 becomes 10485760.
			long choicelimit = env.INI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.ChoiceFileMaxMB, AppStrings.QueryCacheMaxMBDefault);
			this.myCacheFileLimit = env.INI.GetLong(AppStrings.INI.General.Section, AppStrings.INI.General.QueryCacheMaxMB, choicelimit);
			this.myCacheFileLimit = this.myCacheFileLimit * 1024 * 1024;
			this.myChoicesFolder = env.GetChoicesPath();
			this.myQueryCacheFolder = env.GetQueryCachePath();
			this.myEventlogger = eventlogger;
		}


		// choices
		public int GetChoiceContent(string choicename, out IEnumerable<string> values)
		{
			// Reads a choice file by name without a separator, so every non-blank line is a value
			// and no displays are returned. A missing folder gives an empty list, while a missing
			// file throws.
			string filename = this.ToValidChoiceName(choicename);
			Folderpath f = this.myChoicesFolder;
			if (!Directory.Exists(f))
			{
				values = new string[] { };
				return 0;
			}

			// elasped time reporting
			ASRuntime rt = new ASRuntime();

			// sep is ignored for choices:
			IEnumerable<string> displays;
			int count = this._ReadFromFile(f, filename, null, out values, out displays);

			if (rt.Elapsed > TimeSpan.FromSeconds(1))
			{
				Log.DALVIREN.WarnFormat("CachFileHandler took {0} to read {1} entries from #DALVIREN choice file {2}!", rt.Elapsed, count, filename);
			}
			return count;
		}



		//
		// query cache
		//
		public int GetCacheContent(ISelection sel, out IEnumerable<string> values, out IEnumerable<string> displays)
		{
			// A missing folder returns empty lists and 0; a missing file inside an existing folder
			// throws from _ReadFromFile.
			Folderpath f = this._getCacheFolder(sel);
			if (!Directory.Exists(f))
			{
				values = displays = new string[] { };
				return 0;
			}

			// elasped time reporting
			ASRuntime rt = new ASRuntime();

			string filename = this._toBaseFileName(sel);
			int count;
			// Choice selections are read as text split on their ContentSeparator, all others as
			// JSON pairs.
			if (sel is SelectionChoice)
			{
				count = this._ReadFromFile(f, filename, (sel as SelectionChoice).ContentSeparator, out values, out displays);
			}
			else
			{
				count = this._ReadFromFile(f, filename, out values, out displays);
			}
			if (rt.Elapsed > TimeSpan.FromSeconds(1))
			{
				Log.DALVIREN.WarnFormat("CachFileHandler took {0} to read {1} entries from {2}!", rt.Elapsed, count, filename);
			}
			return count;
		}

		//
		//
		//
		public void SetCacheContent(ISelection sel, IEnumerable<string> values, IEnumerable<string> displays = null)
		{
			Folderpath f = this._getCacheFolder(sel);
			// If the folder does not exist nothing is written and no error is reported.
			if (!Directory.Exists(f))
			{
				return;
			}

			// elasped time reporting
			ASRuntime rt = new ASRuntime();

			string filename = this._toBaseFileName(sel);
			// Used only for the slow-write warning below.
			int count = values.Count();     // always recount
			if (sel is SelectionChoice)
			{
				this._TryWriteToFile(f, filename, values, (sel as SelectionChoice).ContentSeparator, displays);
			}
			else
			{
				this._TryWriteToFile(f, filename, values, displays);
			}
			if (rt.Elapsed > TimeSpan.FromSeconds(1))
			{
				Log.DALVIREN.WarnFormat("CachFileHandler took {0} to write {1} entries to {2}!", rt.Elapsed, count, filename);
			}
		}

		public void SetCacheContent(ISelection sel, string values, string displays = null)
		{
			// Null or empty text writes nothing, so an existing file keeps its older contents.
			if (string.IsNullOrEmpty(values))
			{
				return;     // early out
			}
			string[] vals = values.SplitAtLinebreaks();
			// Keys and displays are matched by position after splitting at line breaks.
			string[] disps = (!string.IsNullOrEmpty(displays)) ? displays.SplitAtLinebreaks() : null;
			SetCacheContent(sel, vals, disps);
		}

		//
		// more functiontality
		//
		public string GetCacheFileInfo(ISelection sel)
		{
			// Returns the full path of the cache file when it exists, otherwise an empty string.
			Folderpath f = this._getCacheFolder(sel);
			if (!Directory.Exists(f))
			{
				return "";
			}

			Filename cachefilename = this._toBaseFileName(sel);

			// file properties:
			return this._CheckFile(f, cachefilename);
		}
		//
		//
		public void ClearCacheFile(ISelection sel)
		{
			// Choice files are not deleted here, and query cache files are always looked up in the
			// query cache folder.
			if (sel is SelectionChoice)
			{
				return;
			}

			Folderpath f = this.myQueryCacheFolder;
			if (!Directory.Exists(f))
			{
				return;
			}

			Filename cachefilename = this._toValidQueryCacheName(sel);

			this._TryClearFile(f, cachefilename);
		}
		//
		//
		//
		private Folderpath _getCacheFolder(ISelection sel)
		{
			if (!(sel is SelectionChoice))
			{
				return this.myQueryCacheFolder;
			}
			return this.myChoicesFolder;
		}

		//
		// unified names:
		//
		private Filename _toBaseFileName(ISelection sel)
		{
			SelectionChoice choice = sel as SelectionChoice;
			if (choice == null)
			{
				return this._toValidQueryCacheName(sel);
			}
			return this.ToValidChoiceName(choice.ChoiceName);
		}

		private Filename _toValidQueryCacheName(ISelection sel)
		{
			// Selection ID 42 gives QueryCache_42.json.
			return string.Format("QueryCache_{0}.json", sel.ID);
		}

		public string ToValidChoiceName(string name)
		{
			// Trims the name and turns spaces, commas and semicolons into underscores: " My
			// Colors;A " becomes My_Colors_A.txt.
			return (name.Trim().Replace(' ', '_').Replace(',', '_').Replace(';', '_') + ".txt");
		}

		//
		//	check file (for UI)
		//

		private string _CheckFile(Folderpath folder, Filename cachefilename)
		{
			string cachefullname = Path.Combine(folder, cachefilename);
			if (File.Exists(cachefullname))
			{
				return cachefullname;
			}
			return "";
		}


		//
		//	clear file
		//
		private bool _TryClearFile(Folderpath folder, Filename cachefilename)
		{
			string cachfullname = Path.Combine(folder, cachefilename);
			// A file that is already gone counts as cleared; a failed delete is logged, reported
			// and returns false.
			if (!File.Exists(cachfullname))
			{
				return true;
			}
			try
			{
				Log.DALVIREN.InfoFormat("Clearing query cache file {0}...", cachfullname);
				File.Delete(cachfullname);
				return true;
			}
			catch (Exception exc)
			{
				string msg = string.Format("Exception deleting query cache file '{0}'", cachfullname);
				Log.DALVIREN.ErrorFormat(exc, msg);
				if (this.myEventlogger != null) { this.myEventlogger.EError(exc, msg); }
				return false;
			}
		}


		//
		//	query read from file
		//
		private int _ReadFromFile(Folderpath folder, Filename cachefilename, string separator, out IEnumerable<string> values, out IEnumerable<string> displays)
		{
			// Text format reader. Failures while creating FileInfo or while reading and splitting
			// the lines are logged and rethrown, wrapped together with the path; a missing file
			// throws FileNotFoundException.
			string fullname = Path.Combine(folder, cachefilename);
			FileInfo info = null;
			try
			{
				Log.DALVIREN.InfoFormat("Reading query cache '{0}' from file {1}...", cachefilename, fullname);
				info = new FileInfo(fullname);
			}
			catch (Exception exc)
			{
				string msg = string.Format("Exception accessing query cache file '{0}'", fullname);
				Log.DALVIREN.ErrorFormat(exc, msg);
				throw new Exception(msg, exc);       // rethrow;
			}

			// A file larger than myCacheFileLimit bytes is refused, so a limit of 0 refuses every
			// non-empty file.
			if (!info.Exists)
			{
				string msg = string.Format("Query cache file does not exist: {0}", info.FullName);
				Log.DALVIREN.ErrorFormat(msg);
				throw new FileNotFoundException(msg, info.FullName);
			}
			else if (info.Length > this.myCacheFileLimit)
			{
				string msg = string.Format("Query cache file too big: {0}", info.FullName);
				Log.DALVIREN.ErrorFormat(msg);
				throw new Exception(msg);
			}

			string[] lines = new string[] { };
			try
			{
				lines = File.ReadAllLines(info.FullName, Encoding.UTF8);
				return CacheFileHandler._SeparateLines(lines, separator, out values, out displays);
			}
			catch (Exception exc)
			{
				string msg = string.Format("Exception reading query cache file '{0}'", info.FullName);
				Log.DALVIREN.ErrorFormat(exc, msg);
				throw new Exception(msg, exc);       // rethrow;
			}
		}
		//
		private bool _TryWriteToFile(Folderpath folder, Filename cachefilename, IEnumerable<string> choices, string separator, IEnumerable<string> displays = null)
		{
			// Text format writer: keys are combined with their displays line by line, then the
			// whole file is replaced in UTF-8.
			var lines = CacheFileHandler._CompileLines(choices, separator, displays);
			int count = lines.Count();
			string cachfullname = Path.Combine(folder, cachefilename);
			try
			{
				Log.DALVIREN.InfoFormat("Writing {0} '{1}' query cache entries to {2}...", count, cachefilename, cachfullname);
				File.WriteAllLines(cachfullname, lines, Encoding.UTF8);
				return true;
			}
			catch (Exception exc)
			{
				string msg = string.Format("Error occured writing {1} '{2}' query cache entries to file '{0}'.", cachfullname, count, cachefilename);
				Log.DALVIREN.ErrorFormat(exc, msg);
				if (this.myEventlogger != null) { this.myEventlogger.EError(exc, msg); }
			}
			return false;
		}

		private static IEnumerable<string> _CompileLines(IEnumerable<string> choices, string separator, IEnumerable<string> displays = null)
		{
			// Without a separator or any displays the keys are written unchanged.
			if (string.IsNullOrEmpty(separator) || displays == null || displays.Count() == 0)
			{
				return choices;     // skip wen no displays present
			}

			// Only the first character of the separator is used, the same as when reading back in
			// _SeparateLines.
			char sep = separator.FirstOrDefault();
			List<string> nukeys = new List<string>(choices);

			for (int i = 0; i < nukeys.Count(); i++)
			{
				// Keys without a matching display get an empty one; empty keys are left as they
				// are and carry no display.
				string value = displays.ElementAtOrDefault(i) ?? string.Empty;
				string key = nukeys.ElementAt(i);
				if (!string.IsNullOrEmpty(key))
				{
					nukeys[i] = value.SetPrefix(key, sep);
				}
			}
			return nukeys;
		}
		private static int _SeparateLines(string[] lines, string separator, out IEnumerable<string> values, out IEnumerable<string> displays)
		{
			// No separator: every non-blank line is a value and displays stay empty. The value
			// query is deferred over lines and runs again on each enumeration.
			if (string.IsNullOrEmpty(separator))
			{
				// for example choices do not use separator since display is of not interest
				values = lines.Where(line => !string.IsNullOrWhiteSpace(line));
				displays = new List<string>();
				return values.Count();     // plain old format
			}

			char sep = separator.FirstOrDefault();

			List<string> vals = new List<string>();
			bool hasdisplays = false;
			List<string> disps = new List<string>();

			for (int i = 0; i < lines.Length; i++)
			{
				// The first element from CheckPrefix becomes the value, and a second element, when
				// present, becomes its display.
				string[] pref = lines[i].CheckPrefix(sep);
				string val = pref[0].Trim();
				if (!string.IsNullOrEmpty(val))     // drop empty lines
				{
					string disp = string.Empty;
					if (pref.Length >= 2)
					{
						disp = pref[1].Trim();
						hasdisplays = true;
					}
					vals.Add(val);
					disps.Add(disp);
				}
			}

			values = vals;
			// Displays are returned only if some line had a display part, so callers get either
			// one display per value or an empty list.
			displays = (hasdisplays) ? disps : new List<string>();
			return vals.Count;
		}

		/// <summary>
		/// JSON format reader with the same existence and size checks as the text reader; the file
		/// is parsed into key/display pairs.
		/// </summary>
		private int _ReadFromFile(Folderpath folder, Filename cachefilename, out IEnumerable<string> values, out IEnumerable<string> displays)
		{
			string fullname = Path.Combine(folder, cachefilename);
			FileInfo info;
			try
			{
				Log.DALVIREN.InfoFormat("Reading query cache '{0}' from file {1}...", cachefilename, fullname);
				info = new FileInfo(fullname);
			}
			catch (Exception exc)
			{
				string msg = string.Format("Exception accessing query cache file '{0}'", fullname);
				Log.DALVIREN.ErrorFormat(exc, msg);
				throw new Exception(msg, exc);       // rethrow;
			}

			if (!info.Exists)
			{
				string msg = string.Format("Query cache file does not exist: {0}", info.FullName);
				Log.DALVIREN.ErrorFormat(msg);
				throw new FileNotFoundException(msg, info.FullName);
			}
			else if (info.Length > this.myCacheFileLimit)
			{
				string msg = string.Format("Query cache file too big: {0}", info.FullName);
				Log.DALVIREN.ErrorFormat(msg);
				throw new Exception(msg);
			}

			try
			{
				string js = File.ReadAllText(info.FullName, Encoding.UTF8);
				IEnumerable<KeyValuePair<string, string>> jspairs;
				NewtonsoftJsonHelper.ConvertFromJson(js, out jspairs, true);
				return CacheFileHandler._SeparateFromJson(jspairs, out values, out displays);
			}
			catch (Exception exc)
			{
				string msg = string.Format("Exception reading query cache file '{0}'", info.FullName);
				Log.DALVIREN.ErrorFormat(exc, msg);
				throw new Exception(msg, exc);       // rethrow;
			}
		}
		//
		private bool _TryWriteToFile(Folderpath folder, Filename cachefilename, IEnumerable<string> values, IEnumerable<string> displays = null)
		{
			// JSON format writer: the whole file is replaced with the serialized pairs; failures
			// are logged, reported and return false.
			var jspairs = CacheFileHandler._CompileForJson(values, displays);
			string js = NewtonsoftJsonHelper.ConvertToJson(jspairs);
			int count = jspairs.Count();
			string cachfullname = Path.Combine(folder, cachefilename);
			try
			{
				Log.DALVIREN.InfoFormat("Writing {0} '{1}' query cache entries to {2}...", count, cachefilename, cachfullname);
				File.WriteAllText(cachfullname, js, Encoding.UTF8);
				return true;
			}
			catch (Exception exc)
			{
				string msg = string.Format("Error occured writing {1} '{2}' query cache entries to file '{0}'.", cachfullname, count, cachefilename);
				Log.DALVIREN.ErrorFormat(exc, msg);
				if (this.myEventlogger != null) { this.myEventlogger.EError(exc, msg); }
			}
			return false;
		}

		private static IEnumerable<KeyValuePair<string, string>> _CompileForJson(IEnumerable<string> values, IEnumerable<string> displays)
		{
			// Null inputs count as empty; with values [a, b] and displays [X] the pairs are (a, X)
			// and (b, "").
			List<string> vals = (values != null) ? values.ToList() : new List<string>();

			List<string> disps = (displays != null) ? displays.ToList() : new List<string>();

			List<KeyValuePair<string, string>> jspairs = new List<KeyValuePair<string, string>>();
			for (int i = 0; i < vals.Count(); i++)
			{
				string value = vals[i];
				string display = disps.ElementAtOrDefault(i) ?? string.Empty;
				KeyValuePair<string, string> pair = new KeyValuePair<string, string>(value, display);
				jspairs.Add(pair);
			}
			return jspairs;
		}

		/// <summary>
		/// Turns parsed pairs back into parallel value and display lists, dropping pairs whose
		/// trimmed key is empty.
		/// </summary>
		private static int _SeparateFromJson(IEnumerable<KeyValuePair<string, string>> pairs, out IEnumerable<string> values, out IEnumerable<string> displays)
		{
			List<string> vals = new List<string>();
			List<string> disps = new List<string>();

			bool hasdisplays = false;

			if (pairs != null)
			{
				foreach (var pair in pairs)
				{
					string val = pair.Key.GetTrimmed();
					string disp = pair.Value.GetTrimmed() ?? string.Empty;
					if (!string.IsNullOrEmpty(val))
					{
						// Unlike the text reader, displays are kept only if at least one is
						// non-empty, so a file whose displays are all empty yields an empty
						// display list.
						if (!string.IsNullOrEmpty(disp)) { hasdisplays = true; }
						vals.Add(val);
						disps.Add(disp);
					}
				}
			}
			values = vals;
			displays = hasdisplays ? disps : new List<string>();
			return vals.Count;
		}
	}


}
