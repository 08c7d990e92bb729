using System;
using System.Collections.Generic;

using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Entities.Framework
{
	/// <summary>
	/// Implements the most basic class allowing for dynamic tags addition.
	/// </summary>
	public class TaggedClass
	{
		/// <summary>
		/// Each instance has its own tag dictionary. The display name is used only in log messages.
		/// </summary>
		public TaggedClass(string displayname)
		{
			_DisplayName = displayname;
			_DynTags = new Dictionary<string, string>();
		}

		/// <summary>
		/// Set a certain tag with a given name.
		/// If the tag already exists, it will be overwritten with the given value.
		/// Tags are used to assist the framework as well as developer code to determine certain attributes like runtime or computed or virtual.
		/// </summary>
		/// <returns>
		/// <para>The tagged class itself.</para>
		/// </returns>
		public virtual TaggedClass SetTag(string name, string value)
		{
			// The indexer overwrites an existing value, which the Add method would not.
			_DynTags[name] = value;
			return this;
		}

		/// <summary>
		/// Generic getter with storage using strings only:
		/// Returns the value of tag with a certain name.
		/// If the tag does not exist, the default value is returned.
		/// Tags are used to assist the framework as well as developer code to determine certain attributes like runtime or computed or virtual.
		/// </summary>
		/// <param name="name">Name of the tag.</param>
		/// <returns>
		/// <para>Plain string representation of the tag's value.</para>
		/// </returns>
		public virtual string GetTag(string name, string defaultval = "")
		{
			// Read data def of tag
			if (_DynTags.ContainsKey(name)) {
			    return _DynTags[name];
			}
			return defaultval;
		}

		/// <summary>
		/// Generic getter indication whether a tag with a certain name exists.
		/// </summary>
		public virtual bool HasTag(string name)
		{
		    return _DynTags.ContainsKey(name);
		}

		/// <summary>Boolean getter defaulting to false.</summary>
		public bool GetTag(string name) { return GetTag(name, false); }

		/// <summary>Boolean setter naming the tag set T the tag belongs to, e.g. SetTag&lt;DYNTAGS&gt;(DYNTAGS.VIRTUAL, true).</summary>
		public TaggedClass SetTag<T>(string name, Boolean value) where T : class { return SetTag(name, value); }

		/// <summary>
		/// Boolean setter: Set the value of tag with a certain name.
		/// Tags are used to assist the framework as well as developer code to determine certain attributes like runtime or computed or virtual.
		/// </summary>
		public TaggedClass SetTag(string name, Boolean value)
		{
		    // Booleans are stored as "1" or "0", so they read back as the numbers 1 and 0 through
		    // the long getter.
		    return SetTag(name, _ConvertTo(value));
		}

		/// <summary>
		/// Boolean getter: Returns the value of tag with a certain name.
		/// If the tag does not exist, the default value is returned.
		/// Tags are used to assist the framework as well as developer code to determine certain attributes like runtime or computed or virtual.
		/// </summary>
		public bool GetTag(string name, Boolean defaultval)
		{
		    // The default is converted to a string first, so a missing tag ends up back at
		    // defaultval.
		    var val = GetTag(name, _ConvertTo(defaultval));
		    return _ConvertFrom(name, defaultval, val);
		}

		/// <summary>
		/// Convert <c>T</c> to the reprsentation of the tag data type.
		/// </summary>
		protected virtual string _ConvertTo(Boolean val)
		{
		    return val ? _BOOL_TRUE : _BOOL_FALSE;
		}

		/// <summary>
		/// Convert the data type dependent value of this tag to Boolean or <c>T</c> when error
		/// and use default value, elsewise logging a warning.
		/// </summary>
		protected virtual Boolean _ConvertFrom(string name, Boolean defaultval, string val)
		{
		    // An empty or null stored value falls back to the default instead of logging a
		    // warning.
		    if (string.IsNullOrEmpty(val)) {
		        return defaultval;
		    } else if (String.Equals(val, _BOOL_TRUE, StringComparison.Ordinal)) {
		        return true;
		    } else if (String.Equals(val, _BOOL_FALSE, StringComparison.Ordinal)) {
		        return false;
		    }
		    Log.FrmWrk.WarnFormat("Unexpected tag value: {0}-Tag '{1}' has non-bool value '{2}'",
		       _DisplayName, name, val);
		    // Any other non-empty value logs a warning and counts as true, whatever the default.
		    return true;
		}

		/// <summary>
		/// Long setter: Set the value of tag with a certain name.
		/// Tags are used to assist the framework as well as developer code to determine certain attributes like runtime or computed or virtual.
		/// </summary>
		public TaggedClass SetTag(string name, long value)
		{
		    return SetTag(name, _ConvertTo(value));
		}

		/// <summary>
		/// Long getter: Returns the value of tag with a certain name.
		/// If the tag does not exist, the default value is returned.
		/// Tags are used to assist the framework as well as developer code to determine certain attributes like runtime or computed or virtual.
		/// </summary>
		public long GetTag(string name, long defaultval)
		{
		    var val = GetTag(name, _ConvertTo(defaultval));
		    return _ConvertFrom(name, defaultval, val);
		}

		/// <summary>
		/// Convert <c>T</c> to the representation of the tag data type.
		/// </summary>
		protected virtual string _ConvertTo(long val)
		{
		    return Convert.ToString(val);
		}

		/// <summary>
		/// Convert the data type dependent value of this tag to <c>T</c> or long when error
		/// and use default value, elsewise logging a warning.
		/// </summary>
		protected virtual long _ConvertFrom(string name, long defaultval, string val)
		{
		    try {
	            // Convert.ToInt64 turns null into 0, so only text that is not a number reaches the
	            // assert below.
	            return Convert.ToInt64(val);
		    } catch (Exception) {}
		    Log.FrmWrk.DbgAssertFormat(false, "Unexpected tag value: {0}-Tag '{1}' has non-number value '{2}'",
		        _DisplayName, name, val);
		    // Bad text gives the default value, after a debug assert.
		    return defaultval;
		}

		/// <summary>
		/// Collection of dynamic tags.
		/// </summary>
		private IDictionary<string, string> _DynTags;
		
		/// <summary>
		/// Name of the class used for debugging purposes inside the framework.
		/// </summary>
		private string _DisplayName;
		
		/// <summary>
		/// Exact ordinal comparison: "true", "True" or " 1" count as unexpected values.
		/// </summary>
		private static readonly string _BOOL_TRUE = "1";
		private static readonly string _BOOL_FALSE = "0";
	}
}
