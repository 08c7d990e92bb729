/*
 * Converts the entities of an EntityContext to and from a HashStream, which is a list of
 * case-insensitive string Hashtables with one HashEntity per entity. Saving visits the base
 * schemata sorted by SerializeHelper.MNClassName and each schema's entities sorted by ID. For each
 * entity it writes ClassKey, ID and every data property that the RUNTIME/VIRTUAL tags or SpareMode
 * defaults do not leave out. Loading reads each HashEntity, finds the schema by ClassKey, obtains
 * the entity through GrantEntity and sets its properties with SerializeHelper.SetSerializedData.
 * OmitTypes filters schemata in both directions, and the _Defaults field carries state from one
 * _SaveEntity call to the next.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Entities.Framework
{
    [DebuggerDisplay("{DebuggerDisplay, nq}", Type = "SerializerHashtable")]
    public sealed class SerializerHashtable : BaseSerializer
    {
        /// <summary>
        /// ClassKey and ID are the two entries that _SaveEntity puts first in every HashEntity, and
        /// _LoadEntity needs both of them to locate the schema and the entity.
        /// </summary>
        private const string HASH_CLASSKEY  = "ClassKey";
        private const string HASH_ID        = "ID";
        private const string HASH_LASTCHANGED = "LastChanged";
        private const string HASH_CREATED   = "Created";
        private const string HASH_USECOUNT  = "UseCount";

        // Defaults Entity anlässlich SpareMode
        private BaseEntity _Defaults;

        /// <summary>
        /// Used both by the DebuggerDisplay attribute and by ToString, so the debugger and the logs
        /// show the same text.
        /// </summary>
        private string DebuggerDisplay
        {
            get { return $"{DisplayName} Hashtable Serializer"; }
        }
        public override string ToString()
        {
            return DebuggerDisplay;
        }

        /// <summary>
        /// By default, spare values are left out and enums are written as strings. OmitTypes starts
        /// empty, so no schema is omitted until a caller adds one to the list.
        /// </summary>
        public SerializerHashtable(string displayname) : base (displayname)
        {
            SpareMode = true;
            EnumStrings = true;
            OmitTypes = new List<EntitySchema>();
        }

        /// <summary>
        /// When true, _SaveEntity passes a default entity of the same schema to
        /// SerializeHelper.GetSerializedData. A property for which that call returns null is then
        /// left out of the HashEntity.
        /// </summary>
        public bool SpareMode { get; set; }
        /// <summary>
        /// Matched by schema object through List.Contains: on save against entity.VirtualSchema,
        /// and on load against the schema registered for the ClassKey. Only the setter is private,
        /// so callers can still add to the list.
        /// </summary>
        public List<EntitySchema> OmitTypes { get; private set; }
        /// <summary>
        /// Passed to both GetSerializedData and SetSerializedData, so the writing and the reading
        /// serializer instance each use their own setting of this flag.
        /// </summary>
        public bool EnumStrings { get; set; }

        /// <summary>
        /// Empty, because this serializer keeps no stream or connection open between calls.
        /// </summary>
        public override void Open()
        {
        }

        /// <summary>
        /// gib etwa bei ASPNetCore-Anwendung den DBCTX frei
        /// </summary>
        public override void Close()
        {
        }

        /// <summary>
        /// Returns the number of entities actually loaded, not the number of elements. For example,
        /// 10 elements of which 2 have an unregistered ClassKey return 8, while the log still
        /// reports a 10-element HashStream.
        /// </summary>
        public int LoadEntities(EntityContext ctx, HashStream source)
        {
            Log.FrmWrk.Debug("Loading HashStream serialized entities...");

            ASRuntime ET = new ASRuntime();

            int count = _Load(source, ctx, false);

            Log.FrmWrk.InfoFormat("{0} entities loaded from {1} element HashStream ({2}).",
                count, source.Count, ET.Elapsed);
            return count;
        }

        public int LoadEntity(EntityContext ctx, HashEntity source)
        {
            // Wraps the single HashEntity in a one-element HashStream so that it goes through the
            // same _Load path. skiplog suppresses the summary line, and the result is 1 or 0.
            HashStream src = new HashStream();
            src.Add(source);

            return _Load(src, ctx, skiplog: true);
        }

        /// <summary>
        /// Results are appended to dest, which is never cleared. With a schema, useRuntimeTag is
        /// not passed on, so _SaveSchema runs with its default of false and RUNTIME tags are not
        /// checked on that path.
        /// </summary>
        public int SaveEntities(EntityContext ctx, HashStream dest, EntitySchema schema = null,
                bool useRuntimeTag = true)
        {
            int count = 0;
            ASRuntime ET = new ASRuntime();

            if (schema != null)
            {
                Log.FrmWrk.DebugFormat("Writing Schema {0} to HashStream...", schema.ClassName);
                count = _SaveSchema(ctx, schema, dest);
            }
            else
            {
                Log.FrmWrk.Debug("Writing EntityContext to HashStream...");
                count = _Save(ctx, dest, useRuntimeTag);
            }

            Log.FrmWrk.InfoFormat("{0} {1} entities serialized to HashStream ({2}).",
                count, (schema != null) ? schema.ClassName : "", ET.Elapsed);
            return count;
        }

        /// <summary>
        /// Appends exactly one HashEntity and drops RUNTIME-tagged properties. The entity's schema
        /// is not checked against OmitTypes here, and the method returns 1.
        /// </summary>
        public int SaveEntity(BaseEntity entity, HashStream dest)
        {
            ASRuntime ET = new ASRuntime();

            _SaveEntity(entity, dest, useRuntimeTag: true);

            Log.FrmWrk.InfoFormat("Entity {0} serialized to HashStream ({1}).",
                entity, ET.Elapsed);
            return 1;
        }

        /// <summary>
        /// serialize as Hashtable-List
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="dest"></param>
        /// <param name="useRuntimeTag">considers schemata and attribute tagged as
        /// DYNTAGS.RUNTIME, i.e. ex- and imports only a static runtime model.
        /// If false, runtime objects are only ignored if the types are declared
        /// in HashStreamer.OmitTypes.</param>
        /// <returns></returns>
        private int _Save(EntityContext ctx, HashStream dest, bool useRuntimeTag = true)
        {
            int count = 0;

            // Sorting by MNClassName makes the output order independent of the order in which the
            // context holds its schemata.
            List<EntitySchema> schemata = ctx.BaseSchemata.OrderBy(s => SerializeHelper.MNClassName(s)).ToList();
            foreach (EntitySchema schema in schemata)
            {
                EntitySchema base_schema = schema.BaseSchema;
                // Debug check that every entry of BaseSchemata is its own base schema. The
                // entities below are still checked against their own VirtualSchema.
                Log.FrmWrk.DbgAssertFormat(ReferenceEquals(base_schema, schema),
                    "???{0} must be base schema but says {1} is???",
                    schema.ClassName, base_schema.ClassName);

                //<runtime hack>
                if (useRuntimeTag && schema.GetTag(DYNTAGS.RUNTIME))
                {
                    // A RUNTIME-tagged base schema is skipped as a whole, so none of the entities
                    // listed under it are written.
                    Log.FrmWrk.DebugFormat("Ignoring schema: {0} - RUNTIME dyntag", 
                                            schema.ClassName);
                    continue;
                }
                //</runtime>

                bool logProperties = false;
                // logProperties is false here, so full-context saves never produce per-property
                // debug lines.
                count += _SaveSchema(ctx, schema, dest, logProperties, useRuntimeTag);
            }

            return count;
        }

        private int _SaveSchema(EntityContext ctx, EntitySchema schema, HashStream dest,
            bool doLogProperties = false, bool useRuntimeTag = false)
        {
            int count = 0;
            if (doLogProperties)
            {
                Log.FrmWrk.DebugFormat("Writing {0}...", schema.ClassName);
            }

            // Entities are written in ascending ID order within a schema.
            List<BaseEntity> entlist = ctx.GetEntities(schema).OrderBy(e => e.ID).ToList();
            List<string> ignored_types = new List<string>();

            foreach (BaseEntity entity in entlist)
            {
                EntitySchema owning = entity.VirtualSchema;
                // && binds tighter than ||, so OmitTypes applies even when useRuntimeTag is false.
                // The test uses the entity's own VirtualSchema, which can differ from the schema
                // passed in.
                if (useRuntimeTag && owning.GetTag(DYNTAGS.RUNTIME) || OmitTypes.Contains(owning))
                {
                    // Each skipped class name is recorded once, for the summary log only.
                    if (!ignored_types.Contains(owning.ClassName))
                    {
                        ignored_types.Add(owning.ClassName);
                    }
                    continue;
                }

                _SaveEntity(entity, dest, doLogProperties, useRuntimeTag);

                count++;
                // Cleared after the first written entity, so detailed property logging covers only
                // that entity.
                doLogProperties = false;

            }
            string excl_types = "";
            if (ignored_types.Count > 0)
            {
                // For example, two skipped types A and B produce "(except 2 RUNTIME/Omit types -
                // A, B)".
                excl_types = $"(except {ignored_types.Count} RUNTIME/Omit types - {string.Join(", ", ignored_types)})";
            }

            Log.FrmWrk.DebugFormat("{0} {1} entities serialized {2}", count, schema.ClassName, excl_types);
            return count;
        }

        private void _SaveEntity(BaseEntity entity, HashStream dest, bool doLogProperties = false, bool useRuntimeTag = false)
        {
            EntitySchema entset = entity.VirtualSchema;

            // _Defaults is cached across calls and rebuilt only when the schema changes. For
            // entities of schemata A, A, B it is built for A, reused for the second A, and rebuilt
            // for B. With SpareMode off it is set to null, so GetSerializedData receives no
            // defaults.
            if (!SpareMode)
                _Defaults = null;

            // aktualisieren?
            else if (_Defaults == null || !ReferenceEquals(_Defaults.VirtualSchema, entset))
                _Defaults = DefaultEntity(entset);

            // HashEntity.Add converts both key and value with ToString, so the ID is stored as
            // text.
            HashEntity dict = new HashEntity();
            dict.Add(HASH_CLASSKEY, entset.ClassKey);
            dict.Add(HASH_ID, entity.ID);

            // RUNTIME-tagged properties are skipped only when useRuntimeTag is set, while
            // VIRTUAL-tagged ones are skipped in every case.
            foreach (SchemaDataProperty se in entset.DataProperties)
            {
                if (useRuntimeTag && se.GetTag(DYNTAGS.RUNTIME))
                {
                    if(doLogProperties)
                        Log.FrmWrk.DebugFormat("Ignoring property: {0}.{1} - RUNTIME dyntag",
                            se.Owner.ClassName, se.Name);
                    continue;
                }
                if (se.GetTag(DYNTAGS.VIRTUAL))
                {
                    if(doLogProperties)
                        Log.FrmWrk.DebugFormat("Ignoring property: {0}.{1} - VIRTUAL dyntag",
                            se.Owner.ClassName, se.Name);
                    continue;
                }

                // A null result means the value is left out of the HashEntity; the log calls this
                // a spare value.
                string data = SerializeHelper.GetSerializedData(se, entity, EnumStrings, _Defaults);
                if(doLogProperties)
                {
                    if (data != null)
                        Log.FrmWrk.DebugFormat("Serializing attribute: {0}.{1} = {2}",
                            se.Owner.ClassName, se.Name, Log.LimitLength(data, 15));
                    else
                        Log.FrmWrk.DebugFormat("Ignoring spare property value: {0}.{1} = {2}",
                            se.Owner.ClassName, se.Name, Log.LimitLength(se.GetData(entity).ToString(), 15));
                }
                if (data != null)
                    dict.Add(se.Name, data);
            }

            // The finished HashEntity is added at the end of dest.
            dest.Add(dict);
        }

        /// <summary>
        /// HashStream oder Entity laden.
        /// Auf der DelegateOwner-Ebene des Kontext wird NUR der Kontext stromorientiert serialisiert,
        /// nicht der gesamte Delegateowner-Baum (folgt mittelbar über Dependencies der Kontexten).
        ///
        /// Für die gesamt-HashStream-orientierte Deserialisierung der Manager- und Administrationsdaten:
        /// ASEM<>LCC plus Applikationsspezifikum (Controlling). Weniger gesonderte
        /// Einzelelement-Konstrukte müssen aus dem Sourcecode entfernt werden!
        /// </summary>
        /// <param name="source"></param>
        /// <param name="ctx">EntityContext zur Aufnahme der geladenen (deserialisierten) Entities</param>
        /// <returns></returns>
        private int _Load(HashStream source, EntityContext ctx, bool skiplog = false)
        {
            int count = 0;
            // cnt counts every element and serves as the 0-based number in warnings, while count
            // includes only elements that produced an entity. For example, elements 0 to 4 with
            // element 2 rejected give cnt 5 and count 4.
            int cnt = 0;
            foreach (HashEntity dict in source)
            {
                BaseEntity e = _LoadEntity(dict, cnt, ctx, skiplog);
                ++cnt;
                if (e != null)
                    ++count;
            }
            if (!skiplog)
            {
                Log.FrmWrk.InfoFormat("{0} entities deserialized HashStream.", count);
            }
            return count;
        }

        private BaseEntity _LoadEntity(HashEntity dict, int dbgnum, EntityContext ctx, bool skiplog = false)
        {
            // GetValue returns null when the key is missing or the stored value is not a string.
            string ck = dict.GetValue(HASH_CLASSKEY);
            string idstr = dict.GetValue(HASH_ID);
            long id = SerializeHelper.GetIDValue(idstr);
            // An element is rejected if its ClassKey is empty, its ID parses to 0, or its ClassKey
            // is not registered in the context.
            if (String.IsNullOrEmpty(ck) || id == 0 || !ctx.HasRegisteredSchema(ck))
            {
                Log.FrmWrk.WarnFormat("Ignoring unmatched JSON object number {0}: ClassKey={1} ID={2}", dbgnum, ck, id);
                return null;
            }

            EntitySchema schema = ctx.GetRegisteredSchema(ck);
            // OmitTypes is tested against the schema registered for the ClassKey, by object.
            if (OmitTypes.Contains(schema))
            {
                Log.FrmWrk.WarnFormat("Omitting schema type: {0}:{1}", schema.ClassName, id);
                return null;
            }

            bool alreadyRegistered = false;
            // GrantEntity supplies the entity and reports through alreadyRegistered whether the
            // context already held it. A null result is logged as an abstract object and skipped.
            BaseEntity entity = GrantEntity(ctx, schema, id, out alreadyRegistered);
            if (entity == null)
            {
                Log.FrmWrk.DbgAssertFormat("Ignoring abstract JSON object number {0}: {1}:{2}", dbgnum, schema.ClassName, id);
                return null;
            }

            Log.FrmWrk.DbgAssertFormat(alreadyRegistered,
                "Entity {0} does already exist, will overwrite!", entity);

            FillProperties(dict, entity);
            return entity;
        }

        private void FillProperties(HashEntity dict, BaseEntity entity)
        {
            EntitySchema schema = entity.VirtualSchema;
            string schemaName = schema.ClassName;
            // The base schema name is passed to SerializeHelper.IsWarnExcluded together with the
            // schema's own name.
            string baseSchemaName = schema.BaseSchema.ClassName;
            foreach (string key in dict.Keys)
            {
                string val = dict.GetValue(key);
                // The ClassKey entry and any key that BaseEntity.IsFrameworkProperty reports are
                // not set as properties.
                if (key.Equals(HASH_CLASSKEY, StringComparison.OrdinalIgnoreCase) ||
                    BaseEntity.IsFrameworkProperty(key))
                    continue;

                string dbgpropstr = $"{schemaName}.{key}";

                SchemaDataProperty se = schema.GetPropertySchema<SchemaDataProperty>(key);
                if (se == null)
                {
                    // For an unknown key, a true result from IsWarnExcluded gives a warning;
                    // otherwise the key goes to a debug assertion. Either way the key is skipped.
                    if (SerializeHelper.IsWarnExcluded(schemaName, baseSchemaName, key))
                    {
                        Log.FrmWrk.WarnFormat("Ignoring unmatched HashEntity element: {0} = '{1}'", dbgpropstr, val);
                    }
                    else
                    {
                        Log.FrmWrk.DbgAssertFormat("Ignoring unmatched HashEntity element: {0} = '{1}'", dbgpropstr, val);
                    }
                    continue;
                }

                // COMPUTED properties are not written back, even when the HashEntity contains
                // them.
                if (se.HasTag(DYNTAGS.COMPUTED))
                {
                    Log.FrmWrk.WarnFormat("Ignoring COMPUTED HashEntity element: {0} = '{1}'", dbgpropstr, val);
                    continue;
                }

                SerializeHelper.SetSerializedData(se, entity, val, EnumStrings);
            }
        }

        /// <summary>
        /// A Hashtable whose keys default to OrdinalIgnoreCase, so "id" and "ID" are the same key.
        /// Add stores key and value as strings, which makes a null value fail in ToString. Values
        /// set through the indexer bypass Add, and GetValue then returns null for any that are not
        /// strings.
        /// </summary>
        public class HashEntity : Hashtable
        {
            public HashEntity() : base(StringComparer.OrdinalIgnoreCase) { }
            /// <summary>
            /// Lets a caller choose a different key comparison, for example a case-sensitive one.
            /// </summary>
            public HashEntity(IEqualityComparer equalityComparer) : base(equalityComparer) { }

            public override void Add(object key, object value)
            {
                base.Add(key.ToString(), value.ToString());
            }

            /// <summary>
            /// The as cast yields null instead of throwing when the value is missing or is not a
            /// string.
            /// </summary>
            public string GetValue(string key)
            {
                return this[key] as string;
            }
        }

        /// <summary>
        /// The stream is an ordered list of HashEntity elements, one per entity in the order they
        /// were saved. The copy constructor copies only the element references.
        /// </summary>
        public class HashStream : List<HashEntity>
        {
            public HashStream() : base() { }
            public HashStream(HashStream other) : base(other) { }
            public HashStream(int capacity) : base(capacity) { }
        }
    }
}
