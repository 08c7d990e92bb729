/*
 * Wraps another ISchemaRegistry and passes each of its members straight through to it, with no
 * logic of its own.
 */
using System;
using System.Collections.Generic;

using Com.JalreNix.Util.Logging;
using Log = Com.JalreNix.Util.Logging.Log;

namespace Com.JalreNix.Util.Entities.Framework
{

    public class SchemaRegistryDelegate : ISchemaRegistry
	{
        /// <summary>
        /// Set once by the constructor; every member reads through it.
        /// </summary>
        private ISchemaRegistry _Delegate = null;
        public SchemaRegistryDelegate(ISchemaRegistry Delegate)
		{
            _Delegate = Delegate;
        }
        /// <summary>
        /// get the delegate
        /// </summary>
        /// <see cref="https://en.wikipedia.org/wiki/Delegation_pattern"/>
        public ISchemaRegistry Registry { get { return _Delegate; } }
        #region ISchemaRegistry Members
        /// <summary>
        /// This and the members below return exactly what the wrapped registry returns, including
        /// its null results and warnings.
        /// </summary>
        public Int64 SchemaCount { get { return _Delegate.SchemaCount; } }
        public IEnumerable<EntitySchema> GetRegisteredSchemata() { return _Delegate.GetRegisteredSchemata(); }
        public Boolean HasRegisteredSchema(String name) { return _Delegate.HasRegisteredSchema(name); }
		public Boolean HasRegisteredSchema(Type clrType) { return _Delegate.HasRegisteredSchema(clrType); }
		public EntitySchema GetRegisteredSchema(String name) { return _Delegate.GetRegisteredSchema(name); }
		public EntitySchema GetRegisteredSchema(Type clrType) { return _Delegate.GetRegisteredSchema(clrType); }
		#endregion
	}
}
