/*
 * Extends Dictionary with lookups that tolerate null or missing keys and with fill methods that
 * store only values passing a validity test. Every fill path ends in Set, which ignores null keys,
 * and the default test is the virtual _isValidValue, which requires non-null in the base class.
 * ParamValues fixes the keys to case-insensitive strings. ParamStringValues and ParamIDValues
 * override the test to reject empty strings and zero IDs, so such values are treated as absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Com.JalreNix.Util.Util
{
	public class ValuesDict<K, T> : Dictionary<K, T>
	{
		// functions
		public delegate K NameExtractor( T value );
		public delegate bool ValueIsValid( T value );

		// contructors
		public ValuesDict() : base() { }
		public ValuesDict( ValuesDict<K, T> tocopy ) : base( tocopy ) { }
		public ValuesDict( IEqualityComparer<K> comparer ) : base( comparer ) { }
		public ValuesDict( ValuesDict<K, T> tocopy, IEqualityComparer<K> comparer ) : base( tocopy, comparer ) { }

		// static allocations
		public static ValuesDict<K, T> FromValues( IEnumerable<T> values, NameExtractor getNameFunc )
		{
			ValuesDict<K, T> o = new ValuesDict<K, T>();
			o.FillFromValues( values, getNameFunc );
			return o;
		}

		public T ExtractByName( K name, T missingvalue = default )
		{
			// The null check comes first because ContainsKey throws on a null key; a missing name
			// returns missingvalue instead of raising KeyNotFoundException.
			return ( ( name == null ) || !ContainsKey( name ) ) ? missingvalue : this[name];
		}

		public T[] ExtractByNames( IEnumerable<K> names )
		{
			// Null or missing names are skipped, so the result can be shorter than names and
			// positions need not match; the overload that takes missingvalue keeps one entry per
			// name.
			if ( names == null ) return new T[] { };
			var nvalues = new List<T>();
			foreach ( var name in names )
			{
				if ( name != null && ContainsKey( name ) ) nvalues.Add( this[name] );
			}
			return nvalues.ToArray();
		}

		public T[] ExtractByNames( IEnumerable<K> names, T missingvalue )
		{
			if ( names == null ) return new T[] { };
			return names.Select( name => ExtractByName( name, missingvalue ) ).ToArray();
		}

		// functions
		public void FillFromLists( IEnumerable<K> names, IEnumerable<T> values )
		{
			FillFromListsIf( names, values, _isValidValue );
		}

		public void FillFromListsIf( IEnumerable<K> names, IEnumerable<T> values, ValueIsValid validFunc )
		{
			// Pairs names and values by index, driven by the number of names: extra values are
			// ignored, and a missing value becomes default(T), which the default tests reject. For
			// example, names [a, b] with IDs [5] on a ParamIDValues store only a=5. A later pair
			// overwrites an earlier one with the same key.
			int namesnum = ( names!=null ) ? names.Count() : 0;
			for ( int i=0; i < namesnum; i++)
			{
				K name = names.ElementAtOrDefault(i);
				var val = values.ElementAtOrDefault(i);
				SetIf( name, val, validFunc );
			}
		}

		public void FillFromOther( ValuesDict<K, T> other )
		{
			FillFromOtherIf( other, _isValidValue );
		}

		public void FillFromOtherIf( ValuesDict<K, T> other, ValueIsValid validFunc )
		{
			var keys = other.Keys;
			// The values are derived from the keys, so both sequences enumerate in the same order
			// and stay paired.
			var values = keys.Select( key => other[key] );
			FillFromListsIf( keys, values, validFunc );
		}

		public void FillFromValues( IEnumerable<T> values, NameExtractor getNameFunc )
		{
			FillFromValuesIf( values, getNameFunc, _isValidValue );
		}

		public void FillFromValuesIf( IEnumerable<T> values, NameExtractor getNameFunc, ValueIsValid validFunc )
		{
			int max = ( values!=null ) ? values.Count() : 0;
			for (int i=0; i < max; i++)
			{
				T val = values.ElementAtOrDefault( i );
				// Invalid values are skipped before getNameFunc runs, so under the base test the
				// extractor never receives null.
				if ( !validFunc( val ) ) continue;
				K name = getNameFunc( val );
				Set( name, val );
			}
		}

		public bool SetIfValid( K name, T value )
		{
			return SetIf( name, value, _isValidValue );
		}

		public bool SetIf( K name, T value, ValueIsValid validFunc )
		{
			if ( !validFunc( value ) ) return false;
			return Set( name, value );
		}

		public bool Set( K name, T value )
		{
			// An existing key is overwritten, and a null name is refused with a return of false.
			if ( name == null ) return false;
			this[name] = value;
			return true;
		}

		/// <summary>
		/// Virtual so that subclasses can define what counts as absent; for non-nullable value
		/// types the base test is always true.
		/// </summary>
		protected virtual bool _isValidValue( T value )
		{
			return ( value != null );
		}
	}

	public class ParamValues<T> : ValuesDict<string, T>
	{
		/// <summary>
		/// Keys compare ordinally and ignore case, so "Id" and "ID" are one key; the copy
		/// constructor applies the same comparer again.
		/// </summary>
		public ParamValues() : base( StringComparer.OrdinalIgnoreCase ) { }
		public ParamValues( ParamValues<T> tocopy ) : base( tocopy, StringComparer.OrdinalIgnoreCase ) { }
		public static ParamValues<T> FromLists( IEnumerable<string> names, IEnumerable<T> values )
		{
			ParamValues<T> o = new ParamValues<T>();
			o.FillFromLists( names, values );
			return o;
		}
		/// <summary>
		/// new hides the base factory so the result gets the case-insensitive comparer; the base
		/// version would build a plain ValuesDict.
		/// </summary>
		public new static ParamValues<T> FromValues( IEnumerable<T> values, NameExtractor getNameFunc )
		{
			ParamValues<T> o = new ParamValues<T>();
			o.FillFromValues( values, getNameFunc );
			return o;
		}
	}

	public class ParamStringValues : ParamValues<string>
	{
		private bool _emptyIsValid;
		public ParamStringValues( bool emptyIsValid = false ) { _emptyIsValid = emptyIsValid; }
		/// <summary>
		/// The empty-string flag comes from the parameter, not from tocopy.
		/// </summary>
		public ParamStringValues( ParamStringValues tocopy, bool emptyIsValid = false ) : base( tocopy ) { _emptyIsValid = emptyIsValid; }
		public static ParamStringValues FromLists( IEnumerable<string> names, IEnumerable<string> values )
		{
			// Uses the default flag, so empty strings are dropped.
			ParamStringValues o = new ParamStringValues();
			o.FillFromLists( names, values );
			return o;
		}
		protected override bool _isValidValue( string value )
		{
			return ( _emptyIsValid ) ? ( value != null ) : ( !String.IsNullOrEmpty( value ) );
		}
	}

	public class ParamIDValues : ParamValues<long>
	{
		public ParamIDValues() : base() { }
		public ParamIDValues( ParamIDValues tocopy ) : base( tocopy ) { }
		public static ParamIDValues FromLists( IEnumerable<string> names, IEnumerable<long> values )
		{
			ParamIDValues o = new ParamIDValues();
			o.FillFromLists( names, values );
			return o;
		}
		protected override bool _isValidValue( long value )
		{
			// Zero counts as no ID, so the fill methods and SetIfValid never store it, while Set
			// still does.
			return ( value != 0 );
		}
	}
}
