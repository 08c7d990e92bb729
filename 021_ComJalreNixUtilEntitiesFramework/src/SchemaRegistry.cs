/*
 * Keeps a case-insensitive map from names to entity schemas, where each schema is stored under
 * both its ClassName and its ClassKey. RegisterSchema first re-adds the two base schemas
 * (AppConfig and Proxy) and then the given one. Lookups by name or by CLR type read that same map,
 * and a failed lookup gives null and logs a warning.
 */
using System;
using System.Collections.Generic;

using Com.JalreNix.Util.Logging;
using Log = Com.JalreNix.Util.Logging.Log;

using System.Linq;

namespace Com.JalreNix.Util.Entities.Framework
{
	public class SchemaRegistry : ISchemaRegistry
	{
		/// <summary>
		/// Because of StringComparer.OrdinalIgnoreCase, "Order" and "ORDER" are the same key.
		/// </summary>
		private IDictionary<String, EntitySchema> _SchemaRegistry = null;
		public SchemaRegistry()
		{
            _SchemaRegistry = new Dictionary<String, EntitySchema>(StringComparer.OrdinalIgnoreCase);
        }
        #region ISchemaRegistry Members
        /// <summary>
        /// Counts keys, not schemas: one schema with ClassName "Order" and ClassKey "ord" counts as
        /// 2.
        /// </summary>
        public Int64 SchemaCount
		{
            get
            {
                return _SchemaRegistry.Count;
            }
        }
        /// <summary>
        /// A schema appears once for each key it holds, so most schemas show up twice here.
        /// </summary>
        public IEnumerable<EntitySchema> GetRegisteredSchemata()
		{
            return _SchemaRegistry.Values;
        }
        public Boolean HasRegisteredSchema(String name)
		{
			return _SchemaRegistry.Keys.Contains(name);
        }
        /// <summary>
        /// An unknown name gives null rather than throwing, so callers must check the result.
        /// </summary>
        public EntitySchema GetRegisteredSchema(String name)
		{
			EntitySchema schema = null;
            if (_SchemaRegistry.Keys.Contains(name))
            {
				schema = _SchemaRegistry[name];
			}
			else
			{
                Log.FrmWrk.WarnFormat("'{0}' is not a registered schema!", name);
            }
			return schema;
        }
		/// <summary>
		/// Uses only the type's short Name, without its namespace, so types with the same name in
		/// different namespaces match the same schema.
		/// </summary>
		public Boolean HasRegisteredSchema(Type clrType)
		{
			return HasRegisteredSchema(clrType.Name);
		}
		public EntitySchema GetRegisteredSchema(Type clrType)
		{
			return GetRegisteredSchema(clrType.Name);
		}
		#endregion
		#region Internal API
		/// <summary>
		/// The base schemas go in before the given schema, so a later schema that claims their
		/// names cannot replace them.
		/// </summary>
		public void RegisterSchema(EntitySchema schema)
		{
			_RegisterBase();
			_RegisterSchema(schema);
		}
        private void _RegisterBase()
        {
            _RegisterSchema(AppConfig.Schema);
            _RegisterSchema(Proxy.Schema);
        }
        /// <summary>
        /// A name or key that is already taken is never overwritten; the first schema stays and a
        /// different one only triggers the assertion.
        /// </summary>
        private void _RegisterSchema(EntitySchema schema)
		{
			String name = schema.ClassName;
            if (_SchemaRegistry.Keys.Contains(name))
            {
                Log.FrmWrk.DbgAssertFormat(schema.Equals(_SchemaRegistry[name]), "Schema ClassName conflict! Schema '{0}' is already registered", name);
            }
            else
            {
                _SchemaRegistry.Add(name, schema);
            }
            String key = schema.ClassKey;
            if (_SchemaRegistry.Keys.Contains(key))
            {
                Log.FrmWrk.DbgAssertFormat(schema.Equals(_SchemaRegistry[key]), "Schema ClassKey conflict! Schema ClassKey '{0}' is already registered", key);
            }
            else
            {
                _SchemaRegistry.Add(key, schema);
            }
        }
		#endregion
	}
}
