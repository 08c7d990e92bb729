/*
 * Defines the proxy entity: an owned entity with an external reference string, the time it was
 * last matched, an unmatched counter and a runtime-only flag for a missing reference. Getters read
 * the backing fields directly, while setters skip unchanged values and send changes through the
 * matching schema data property. The schema is built lazily: the static constructor only creates a
 * partial schema, and reading Schema finishes it on top of BaseOwnedEntity's schema and adds the
 * four data properties.
 */
using Com.JalreNix.Util.Logging;
using System;
using System.Diagnostics;

namespace Com.JalreNix.Util.Entities.Framework
{
    public class Proxy : BaseOwnedEntity
    {
        #region PROPERTIES

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string ExtRef_PROP;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool RT_RefMissing_PROP;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected DateTime LastMatched_PROP;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected int UnmatchedCount_PROP;

		/// <summary>
		/// A new proxy starts with an empty reference, a zero count, no missing flag and
		/// LastMatched set to the current UTC time, so ProxyHelper.GetAgeDays returns 0 for it.
		/// </summary>
		public Proxy()
		{
		    ExtRef_PROP = "";
		    LastMatched_PROP = System.DateTime.UtcNow;
		    UnmatchedCount_PROP = 0;
		    RT_RefMissing_PROP = false;
		}

        public string ExtRef
        {
            get => ExtRef_PROP;
            set
            {
		        // Returns early on an equal value, so assigning the current value makes no SetData
		        // call.
		        if (ExtRef_PROP == value) {
		            // No change
		            return;
		        }
                SchemaProperties.ExtRef.SetData(this, value);
            }
        }

        public bool RT_RefMissing
        {
            get => RT_RefMissing_PROP;
            set
            {
		        if (RT_RefMissing_PROP == value) {
		            // No change
		            return;
		        }
                SchemaProperties.RT_RefMissing.SetData(this, value);
            }
        }

        public DateTime LastMatched
        {
            get => LastMatched_PROP;
            set
            {
		        // DateTime equality compares ticks only, so a value with the same ticks but a
		        // different Kind counts as unchanged.
		        if (LastMatched_PROP == value) {
		            // No change
		            return;
		        }
                SchemaProperties.LastMatched.SetData(this, value);
            }
        }

        public int UnmatchedCount
        {
            get => UnmatchedCount_PROP;
            set
            {
		        if (UnmatchedCount_PROP == value) {
		            // No change
		            return;
		        }
                SchemaProperties.UnmatchedCount.SetData(this, value);
            }
        }

        /// <summary>
        /// These fields stay null until InitializeSchema runs with partial set to false.
        /// </summary>
        public class SchemaProperties : BaseEntity.SchemaProperties
        {
            public static SchemaDataProperty ExtRef;
            public static SchemaDataProperty LastMatched;
            public static SchemaDataProperty UnmatchedCount;
            public static SchemaDataProperty RT_RefMissing;
        }
        #endregion
        #region SCHEMA REGISTRY

        /// <summary>
        /// With partial true, this only makes sure RawSchema exists; the finishing block runs only
        /// when partial is false and RawSchema.Partial is still true.
        /// </summary>
        private static void InitializeSchema(bool partial = true) {
            if (RawSchema == null) {
                RawSchema = new EntitySchema(typeof(Proxy), null, "proxy", "Proxy");
            }
            if (!partial && RawSchema.Partial) {
                // The returned schema, based on BaseOwnedEntity.Schema, is the one that receives
                // the data properties below.
                var schema = RawSchema.FinishSchema(BaseOwnedEntity.Schema);

                SchemaProperties.ExtRef = schema.AddDataProperty(typeof(System.String), "ExtRef");
                SchemaProperties.LastMatched = schema.AddDataProperty(typeof(System.DateTime), "LastMatched");
                SchemaProperties.UnmatchedCount = schema.AddDataProperty(typeof(System.Int32), "UnmatchedCount");
                SchemaProperties.RT_RefMissing = schema.AddDataProperty(typeof(System.Boolean), "RT_RefMissing");
                SchemaProperties.RT_RefMissing.SetTag(DYNTAGS.RUNTIME, true); // just a runtime variable
            }
        }

        /// <summary>
        /// Builds only the partial schema; the finishing step waits until Schema is read.
        /// </summary>
        static Proxy() {
            InitializeSchema();
        }

        internal static EntitySchema RawSchema { get; private set; }
        /// <summary>
        /// Every read calls InitializeSchema(false), so reading Schema is what completes the
        /// property definitions.
        /// </summary>
        public static EntitySchema Schema { get { InitializeSchema(false); return RawSchema; } }

        /// <summary>
        /// Reading VirtualSchema through a base-typed reference also finishes this schema.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return Schema; } }
        #endregion
    }
}
