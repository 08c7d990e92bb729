using System;
using System.Collections.Generic;

namespace Com.JalreNix.Util.Entities.Framework
{
	/// <summary>
	/// Interface for classes which are able to store a certain amount of <see cref="EntitySchema" />.
	/// </summary>
	public interface ISchemaRegistry
	{
		/// <summary>
		/// Returns the number of registered schemata.
		/// </summary>
		long SchemaCount { get; }

		/// <summary>
		/// Returns an enumeration of all registered schemata.
		/// </summary>
		IEnumerable<EntitySchema> GetRegisteredSchemata();
		
		/// <summary>
		/// Check whether this registry has a schema registered that is accessible by its name.
		/// </summary>
		bool HasRegisteredSchema(string name);

		/// <summary>
		/// Check whether this registry has a schema registered that is accessible by its CLR <see cref="System.Type" />.
		/// </summary>
		bool HasRegisteredSchema(Type clrType);
		
		
		/// <summary>
		/// Get schema by name from registry.
		/// </summary>
		/// <param name="name"> Name of schema to get from registry. </param>
		/// <returns> Schema instance that was found or <c>null</c> if no schema with the passed name was found. </returns>
		EntitySchema GetRegisteredSchema(string name);

		/// <summary>
		/// Get schema by CLR <see cref="System.Type" /> from registry.
		/// </summary>
		/// <param name="clrType"> CLR type of schema to get from registry. </param>
		/// <returns> Schema instance that was found or <c>null</c> if no schema with the passed CLR type was found. </returns>
		EntitySchema GetRegisteredSchema(Type clrType);
	}
}
