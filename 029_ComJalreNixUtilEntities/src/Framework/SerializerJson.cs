/*
 * Converts the entities of an EntityContext to and from a JSON array of flat objects, each holding
 * "ClassKey", "ID" and the serialized data properties. Saving goes public SaveEntities/SaveEntity,
 * then _Save, _SaveSchema and _SaveEntity, then _GetSerializedData. The text is built in memory
 * and written to the target only at the end. Loading reads the whole text, parses it with
 * case-insensitive keys and passes each object through _LoadEntity and FillProperties into the
 * context. SpareMode, EnumStrings and OmitTypes are shared settings, and EnumStrings should match
 * between a save and a later load so enum values are read back in the same form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Linq;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Entities.Framework
{
    [DebuggerDisplay("{DebuggerDisplay, nq}", Type = "SerializerJson")]
    public sealed class SerializerJson : BaseSerializer
    {
        private const string JSON_CLASSKEY = "ClassKey";
        private const string JSON_ID = "ID";
        private const string JSON_LASTCHANGED   = "LastChanged";
        private const string JSON_CREATED       = "Created";
        private const string JSON_USECOUNT      = "UseCount";

        // Defaults Entity anlässlich SpareMode
        private BaseEntity _Defaults;

        private string DebuggerDisplay
        {
            get { return $"{DisplayName} JSON Serializer"; }
        }
        public override string ToString()
        {
            return DebuggerDisplay;
        }

        /// <summary>
        /// Defaults: spare output and enums as strings are on, and no types are omitted.
        /// </summary>
        public SerializerJson(string displayname) : base (displayname)
        {
            SpareMode = true;
            EnumStrings = true;
            OmitTypes = new List<EntitySchema>();
        }

        public bool SpareMode { get; set; }
        public List<EntitySchema> OmitTypes { get; private set; }
        public bool EnumStrings { get; set; }

        /// <summary>
        /// Open and Close do nothing for this serializer.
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

        public int LoadEntities(EntityContext ctx, Stream source)
        {
            // Disposing the reader also closes the caller's stream, so the stream cannot be reused
            // after loading.
            using (var rd = new StreamReader(source, Encoding.UTF8))
                return LoadEntities(ctx, rd);
        }

        public int LoadEntities(EntityContext ctx, TextReader source)
        {
            Log.FrmWrk.Debug("Loading JSON serialized entities...");

            ASRuntime ET = new ASRuntime();

            // The whole input is read into one string, because the parser works on complete text.
            string json = source.ReadToEnd();
            int count = _Load(json, ctx);

            Log.FrmWrk.InfoFormat("{0} entities loaded from {1} characters JSON ({2}).",
                count, json.Length, ET.Elapsed);
            return count;
        }

        /// <summary>
        /// Loads without the summary log line and returns the number of entities loaded, not an
        /// entity.
        /// </summary>
        public int LoadEntity(EntityContext ctx, TextReader source)
        {
            string json = source.ReadToEnd();

            return _Load(json, ctx, skiplog: true);
        }
 
        public int SaveEntities(EntityContext ctx, Stream dest)
        {
            // As with loading, disposing the writer closes the caller's stream.
            using (var wr = new StreamWriter(dest, Encoding.UTF8))
                return SaveEntities(ctx, wr);
        }

        public int SaveEntities(EntityContext ctx, EntitySchema schema, Stream dest)
        {
            using (var wr = new StreamWriter(dest, Encoding.UTF8))
                return SaveEntities(ctx, schema, wr);
        }

        public int SaveEntity(BaseEntity entity, Stream dest)
        {
            using (var wr = new StreamWriter(dest, Encoding.UTF8))
                return SaveEntity(entity, wr);
        }

        /// <summary>
        /// serialisiert einen WIRKLICHEN JSON-Array.
        /// Für die PostgreSQL-Funktionsschnittstellen muss aber noch ein Envelope drumherum
        /// (dieser muss nat ihre Datenbank-Korrelation enthalten)
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="writer"></param>
        /// <param name="useRuntimeTag">considers schemata and attribute tagged as
        /// DYNTAGS.RUNTIME, i.e. ex- and imports only a static runtime model.
        /// If false, runtime objects are only ignored if the types are declared 
        /// in JsonSerializer.OmitTypes.</param>
        /// <returns></returns>
        public int SaveEntities(EntityContext ctx, TextWriter writer, bool useRuntimeTag = true)
        {
            Log.FrmWrk.Debug("Writing EntityContext to serialized JSON...");

            int count = 0;
            ASRuntime ET = new ASRuntime();

            // Output is built in a StringBuilder first. The target writer gets one complete text,
            // and serializeTime covers only the build, while the second Elapsed also includes the
            // write.
            StringBuilder sb = new StringBuilder();
            using (StringWriter sr = new StringWriter(sb))
            {
                JsonHelper.WriteJsonInit(sr);
                // useRuntimeTag reaches both the schema and entity filters and the per-property
                // filter in _SaveEntity.
                count = _Save(ctx, sr, useRuntimeTag);
                JsonHelper.WriteJsonExit(sr);
            }

            TimeSpan serializeTime = ET.Elapsed;
            string json = sb.ToString();

            writer.Write(json);

            Log.FrmWrk.InfoFormat("{0} entities JSON serialized ({1}) and stored: {2}.",
                count, serializeTime, ET.Elapsed);
            return count;
        }

        public int SaveEntities(EntityContext ctx, EntitySchema schema, TextWriter writer)
        {
            Log.FrmWrk.DebugFormat("Writing Schema {0} to serialized JSON...", schema.ClassName);

            int count = 0;
            ASRuntime ET = new ASRuntime();

            StringBuilder sb = new StringBuilder();
            using (StringWriter sr = new StringWriter(sb))
            {
                JsonHelper.WriteJsonInit(sr);
                // Writes only the given schema, with no RUNTIME filtering (useRuntimeTag defaults
                // to false), though OmitTypes still applies.
                count = _SaveSchema(ctx, schema, sr);
                JsonHelper.WriteJsonExit(sr);
            }

            TimeSpan serializeTime = ET.Elapsed;
            string json = sb.ToString();

            writer.Write(json);

            Log.FrmWrk.InfoFormat("{0} {1} entities JSON serialized ({2}) and stored: {3}.",
                count, schema.ClassName, serializeTime, ET.Elapsed);
            return count;
        }

        public int SaveEntity(BaseEntity entity, TextWriter writer)
        {
            ASRuntime ET = new ASRuntime();

            StringBuilder sb = new StringBuilder();
            using (StringWriter sr = new StringWriter(sb))
            {
                JsonHelper.WriteJsonInit(sr);
                // A single entity always drops RUNTIME-tagged properties, and the method always
                // reports 1.
                _SaveEntity(entity, sr, useRuntimeTag: true);
                JsonHelper.WriteJsonExit(sr);
            }

            TimeSpan serializeTime = ET.Elapsed;
            string json = sb.ToString();

            writer.Write(json);

            Log.FrmWrk.InfoFormat("Entity {0} JSON serialized ({1}) and stored: {2}.",
                entity, serializeTime, ET.Elapsed);
            return 1;
        }

        private int _Save(EntityContext ctx, TextWriter writer, bool useRuntimeTag = true)
        {
            int count = 0;

            // Base schemata are sorted by SerializeHelper.MNClassName, so the output order does
            // not depend on the context's internal order.
            List<EntitySchema> schemata = ctx.BaseSchemata.OrderBy(s => SerializeHelper.MNClassName(s)).ToList();
            foreach (EntitySchema schema in schemata)
            {
                EntitySchema base_schema = schema.BaseSchema;
                Log.FrmWrk.DbgAssertFormat(ReferenceEquals(base_schema, schema),
                    "???{0} must be base schema but says {1} is???",
                    schema.ClassName, base_schema.ClassName);

                //<runtime hack>
                if (useRuntimeTag && schema.GetTag(DYNTAGS.RUNTIME))
                {
                    Log.FrmWrk.DebugFormat("Ignoring schema: {0} - RUNTIME dyntag",
                                            schema.ClassName);
                    continue;
                }
                //</runtime>

                bool logProperties = false;

                // Each schema is rendered into its own buffer first. A separator goes before it
                // only when it wrote something and something was already written. For example,
                // schemata writing 2, 0 and 3 entities give one separator between the first and
                // third blocks and a count of 5.
                using (StringWriter part = new StringWriter())
                {
                    int written = _SaveSchema(ctx, schema, part, logProperties, useRuntimeTag);
                    if (written > 0)
                    {
                        if (count > 0)
                            JsonHelper.WriteJsonNext(writer);
                        writer.Write(part.ToString());
                        count += written;
                    }
                }
            }
            return count;
        }

        private int _SaveSchema(EntityContext ctx, EntitySchema schema, TextWriter writer,
            bool doLogProperties = false, bool useRuntimeTag = false)
        {
            // count is the number of entities written, not the number read from the context.
            int count = 0;
            if (doLogProperties)
            {
                Log.FrmWrk.DebugFormat("Writing {0}...", schema.ClassName);
            }

            // Entities are sorted by ID, so output within one schema is stable.
            List<BaseEntity> entlist = ctx.GetEntities(schema).OrderBy(e => e.ID).ToList();
            List<string> ignored_types = new List<string>();
            foreach (BaseEntity entity in entlist)
            {
                EntitySchema owning = entity.VirtualSchema;
                // The && binds tighter than ||, so OmitTypes filters entities even when
                // useRuntimeTag is false. The RUNTIME tag of the entity's own virtual schema only
                // counts when useRuntimeTag is true.
                if (useRuntimeTag && owning.GetTag(DYNTAGS.RUNTIME) || OmitTypes.Contains(owning))
                {
                    // Each skipped class name is recorded once, for the summary log line.
                    if (!ignored_types.Contains(owning.ClassName))
                    {
                        ignored_types.Add(owning.ClassName);
                    }
                    continue;
                }

                // A separator goes before every written entity except the first, so skipped
                // entities never leave a stray comma.
                if (count > 0)
                    JsonHelper.WriteJsonNext(writer);

                _SaveEntity(entity, writer, doLogProperties, useRuntimeTag);

                count++;
                // Only the first written entity logs its properties, which limits the debug output
                // to one sample per schema.
                doLogProperties = false;
            }
            string excl_types = "";
            if(ignored_types.Count > 0)
            {
                excl_types = $"(except {ignored_types.Count} RUNTIME/Omit types - {string.Join(", ", ignored_types)})";
            }

            Log.FrmWrk.DebugFormat("{0} {1} entities serialized {2}", count, schema.ClassName, excl_types);
            return count;
        }

        private void _SaveEntity(BaseEntity entity, TextWriter writer, bool doLogProperties = false, bool useRuntimeTag = false)
        {
            EntitySchema entset = entity.VirtualSchema;

            // Outside SpareMode no defaults are passed, so every property that yields data is
            // written.
            if(!SpareMode)
                _Defaults = null;

            // aktualisieren?
            else if (_Defaults == null || !ReferenceEquals(_Defaults.VirtualSchema, entset))
                _Defaults = DefaultEntity(entset);

            JsonHelper.WriteJsonObjectInit(writer);
            JsonHelper.WriteJsonProperty(writer, JsonHelper.JsonProperty(JSON_CLASSKEY, entset.ClassKey));
            // ClassKey and ID always come first. After that each written property is preceded by
            // its own separator.
            JsonHelper.WriteJsonNext(writer);
            JsonHelper.WriteJsonProperty(writer, JsonHelper.JsonProperty(JSON_ID, entity.ID));
            // Only DataProperties of the entity's virtual schema are written, so a subtype's own
            // properties are included.
            foreach (SchemaDataProperty se in entset.DataProperties)
            {
                if (useRuntimeTag && se.GetTag(DYNTAGS.RUNTIME))
                {
                    if(doLogProperties)
                        Log.FrmWrk.DebugFormat("Ignoring property: {0}.{1} - RUNTIME dyntag",
                            se.Owner.ClassName, se.Name);
                    continue;
                }
                // VIRTUAL-tagged properties are skipped regardless of useRuntimeTag.
                if (se.GetTag(DYNTAGS.VIRTUAL))
                {
                    if(doLogProperties)
                        Log.FrmWrk.DebugFormat("Ignoring property: {0}.{1} - VIRTUAL dyntag",
                            se.Owner.ClassName, se.Name);
                    continue;
                }

                // A null result means the property is left out of the object entirely. The debug
                // log calls this a spare value.
                string data = _GetSerializedData(se, entity, EnumStrings, _Defaults);

                if(doLogProperties)
                {
                    if (data != null)
                        Log.FrmWrk.DebugFormat("Serializing attribute: {0}.{1} = {2}",
                            se.Owner.ClassName, se.Name, Log.LimitLength(data, 15));
                    else
                        Log.FrmWrk.DebugFormat("Ignoring spare property value: {0}.{1} = {2}",
                            se.Owner.ClassName, se.Name, Log.LimitLength(se.GetData(entity).ToString(), 15));
                }
                if(data != null)
                {
                    JsonHelper.WriteJsonNext(writer);
                    // JsonRaw is used because data is already valid JSON text: quoted and escaped
                    // where needed by _GetSerializedData.
                    JsonHelper.WriteJsonProperty(writer, JsonHelper.JsonRaw(se.Name, data));
                }
            }

            JsonHelper.WriteJsonObjectExit(writer);
        }

        /// <summary>
        /// Json oder Entity laden.
        /// Auf der DelegateOwner-Ebene des Kontext wird NUR der Kontext stromorientiert serialisiert,
        /// nicht der gesamte Delegateowner-Baum (folgt mittelbar über Dependencies der Kontexten).
        /// 
        /// Für die gesamt-JSON-orientierte Deserialisierung der Manager- und Administrationsdaten:
        /// ASEM<>LCC plus Applikationsspezifikum (Controlling). Weniger gesonderte
        /// Einzelelement-Konstrukte müssen aus dem Sourcecode entfernt werden!
        /// </summary>
        /// <param name="json"></param>
        /// <param name="ctx">EntityContext zur Aufnahme der geladenen (deserialisierten) Entities</param>
        /// <returns></returns>
        private int _Load(string json, EntityContext ctx, bool skiplog = false)
        {
            // Keys are compared case-insensitively, so "classkey" or "id" in the input match the
            // constants.
            var dictlist = JsonHelper.ParseJSON(json, StringComparer.OrdinalIgnoreCase);
            if (!String.IsNullOrEmpty(dictlist.Error))
            {
                Log.FrmWrk.ErrorFormat("JsonSerializer '{0}' Error: {1}", DisplayName, dictlist.Error);
                // A parse error is logged and then thrown, so nothing is loaded from malformed
                // text.
                throw new Exception(dictlist.Error);
            }

            int count = 0;
            // cnt is the zero-based position of the object in the array, used only in warnings.
            // count is the number of objects that actually became entities. For example, three
            // objects with one having ID 0 give a return value of 2.
            int cnt = 0;
            foreach (Dictionary<string, object> d in dictlist.Results)
            {
                BaseEntity e = _LoadEntity(d, cnt, ctx, skiplog);
                ++cnt;
                if (e != null)
                    ++count;
            }
            if(!skiplog)
            {
                Log.FrmWrk.InfoFormat("{0} entities deserialized from JSON.", count);
            }
            return count;
        }

        private BaseEntity _LoadEntity(Dictionary<string, object> dict, int dbgnum, EntityContext ctx, bool skiplog = false)
        {
            string ck = dict[JSON_CLASSKEY]?.ToString();
            string idstr = dict[JSON_ID]?.ToString();
            // An empty or missing ID counts as 0, and 0 is treated the same as an unusable ID.
            long id = String.IsNullOrEmpty(idstr) ? 0 : SerializeHelper.GetIDValue(idstr);
            // An object is skipped with a warning when it has no ClassKey, ID 0, or a ClassKey the
            // context has no registered schema for.
            if (string.IsNullOrEmpty(ck) || id == 0 || !ctx.HasRegisteredSchema(ck))
            {
                Log.FrmWrk.WarnFormat("Ignoring unmatched JSON object number {0}: ClassKey={1} ID={2}", dbgnum, ck, idstr);
                return null;
            }

            EntitySchema schema = ctx.GetRegisteredSchema(ck);
            // OmitTypes is checked against the exact registered schema of the ClassKey, matching
            // the check used when saving.
            if (OmitTypes.Contains(schema))
            {
                Log.FrmWrk.WarnFormat("Omitting schema type: {0}:{1}", schema.ClassName, id);
                return null;
            }

            bool alreadyRegistered = false;
            // GrantEntity supplies the entity for this schema and ID. A null result is logged as
            // an abstract object and skipped.
            BaseEntity entity = GrantEntity(ctx, schema, id, out alreadyRegistered);
            if (entity == null)
            {
                Log.FrmWrk.DbgAssertFormat("Ignoring abstract JSON object number {0}: {1}:{2}", dbgnum, schema.ClassName, id);
                return null;
            }

            Log.FrmWrk.DbgAssertFormat(alreadyRegistered,
                "Entity {0} does already exist, will overwrite!", entity);

            // When the entity already existed, its properties are filled from the JSON all the
            // same.
            FillProperties(dict, entity);
            return entity;
        }

        private void FillProperties(Dictionary<string, object> dict, BaseEntity entity)
        {
            EntitySchema schema = entity.VirtualSchema;
            string schemaName = schema.ClassName;
            string baseSchemaName = schema.BaseSchema.ClassName;
            foreach (string key in dict.Keys)
            {
                // ClassKey and framework properties are not set from the JSON, because the
                // entity's identity was already settled by GrantEntity.
                if (key.Equals(JSON_CLASSKEY, StringComparison.OrdinalIgnoreCase) ||
                    BaseEntity.IsFrameworkProperty(key))
                    continue;

                string val = dict[key]?.ToString();
                string dbgpropstr = $"{schemaName}.{key}";

                // Keys are resolved against the entity's virtual schema, so a subtype's properties
                // are found.
                SchemaDataProperty se = schema.GetPropertySchema<SchemaDataProperty>(key);
                if (se == null)
                {
                    // Unknown keys are logged at warn level when SerializeHelper.IsWarnExcluded
                    // says so, and otherwise go through a debug assertion. Either way the key is
                    // skipped.
                    if (SerializeHelper.IsWarnExcluded(schemaName, baseSchemaName, key))
                    {
                        Log.FrmWrk.WarnFormat("Ignoring unmatched JSON element: {0} = '{1}'", dbgpropstr, val);
                    }
                    else
                    {
                        Log.FrmWrk.DbgAssertFormat("Ignoring unmatched JSON element: {0} = '{1}'", dbgpropstr, val);
                    }
                    continue;
                }

                // COMPUTED properties are never set from input, even when present in the JSON.
                if (se.HasTag(DYNTAGS.COMPUTED))
                {
                    Log.FrmWrk.WarnFormat("Ignoring COMPUTED JSON element: {0} = '{1}'", dbgpropstr, val);
                    continue;
                }

                // A JSON null leaves the property's current value unchanged instead of clearing
                // it.
                if (val != null)
                    SerializeHelper.SetSerializedData(se, entity, val, EnumStrings);
            }
        }

        private static string _GetSerializedData(SchemaDataProperty se, BaseEntity entity, bool EnumStrings, BaseEntity defaults = null)
        {
            // The defaults entity is passed through, so a null result here means the property
            // produces no output.
            string data = SerializeHelper.GetSerializedData(se, entity, EnumStrings, defaults);

            if (data == null)
                return null;

            Type t = se.ClrType;
            // Enums are quoted only when EnumStrings is set. Otherwise they are written as the raw
            // text returned by GetSerializedData.
            bool isenum = EnumStrings && se.GetData(entity) is Enum;
            if (t.Equals(typeof(string)) || isenum)
            {
                // Strings and string-form enums are escaped before quoting, because their content
                // may contain quotes or control characters.
                data = JsonHelper.EscapeString(data);
                return $"\"{data}\"";
            }
            else if (t.Equals(typeof(DateTime)))
                return $"\"{data}\"";
            else
                return data;
        }
    }
}
