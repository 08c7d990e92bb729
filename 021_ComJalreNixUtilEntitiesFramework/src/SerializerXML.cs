/*
 * Writes an EntityContext to EntityXML text and reads such text back into a context. Saving walks
 * the context's base schemata in MNClassName order and each schema's entities by ID, and
 * _WriteEntity emits four framework attributes plus one child element per serializable data
 * property, with text taken from SerializeHelper.GetSerializedData. Loading parses the whole
 * document into an XDocument first. _LoadEntity then maps each child of the root to a registered
 * schema, obtains the entity through GrantEntity, sets its data properties through
 * SerializeHelper.SetSerializedData and applies the framework attributes last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Util.Entities.Framework
{
    /// <summary>
    /// The EntityXML format: one element per entity, named by its ClassName, with the framework
    /// properties as attributes and one child element per data property, e.g.
    /// <code>
    /// &lt;EntityXML&gt;
    ///   &lt;IConnectInstance ID="3" Created="2020-01-28T15:48:07.0000000Z" LastChanged="..." UseCount="0"&gt;
    ///     &lt;DisplayName&gt;Web&lt;/DisplayName&gt;
    ///     &lt;MyRoleRestriction LClass="RoleAssignment"&gt;5&lt;/MyRoleRestriction&gt;
    ///     &lt;IDLIST_Tags&gt;1,4&lt;/IDLIST_Tags&gt;
    ///   &lt;/IConnectInstance&gt;
    /// &lt;/EntityXML&gt;
    /// </code>
    /// Links are the stored IDs (NavL: the ID, NavLM: the ID list, M:N: link entities with ToM/ToN).
    /// Null values are left out. Schemata are written in MNClassName order, entities by ID.
    /// </summary>
    [DebuggerDisplay("{DebuggerDisplay, nq}", Type = "SerializerXML")]
    public sealed class SerializerXML : BaseSerializer
    {
        /// <summary>
        /// _LoadEntity matches attributes and the skipped framework elements by these exact
        /// strings, so renaming one makes files already written unreadable for that value.
        /// </summary>
        private const string XML_ROOT = "EntityXML";
        private const string XML_ID = "ID";
        private const string XML_CREATED = "Created";
        private const string XML_LASTCHANGED = "LastChanged";
        private const string XML_USECOUNT = "UseCount";
        private const string XML_LCLASS = "LClass";

        private string DebuggerDisplay { get { return $"{DisplayName} XML Serializer"; } }
        public override string ToString() { return DebuggerDisplay; }

        public SerializerXML(string displayname) : base(displayname) { }

        /// <summary>
        /// Shrinking leaves out entities whose DoSerializeOnShrink() is false (e.g. unused proxies)
        /// and values equal to the class defaults.
        /// </summary>
        public bool ShrinkMode { get; set; }

        /// <summary>
        /// No state is held between calls apart from ShrinkMode and DisplayName, so these do
        /// nothing; EntityXMLHandler still calls them around every load and save.
        /// </summary>
        public override void Open() { }
        public override void Close() { }

        #region Save
        /// <summary>
        /// Writes the context. writePublishedOnly leaves out RUNTIME schemata and properties (the
        /// persisted config); false writes every entity and value (e.g. a job's request XML).
        /// </summary>
        public int SaveEntities(EntityContext ctx, TextWriter writer, bool writePublishedOnly = true)
        {
            Log.FrmWrk.Debug("Writing EntityContext to EntityXML...");
            ASRuntime ET = new ASRuntime();
            int count = 0;
            using (XmlWriter xw = _CreateWriter(writer))
            {
                xw.WriteStartElement(XML_ROOT);
                // The MNClassName key puts every M:N link schema under the "MNEntity." prefix,
                // e.g. link schema "TagLink" sorts as "MNEntity.TagLink" among names starting with
                // "M". ToList fixes the order before writing starts.
                foreach (EntitySchema schema in ctx.BaseSchemata.OrderBy(s => SerializeHelper.MNClassName(s)).ToList())
                {
                    if (writePublishedOnly && schema.GetTag(DYNTAGS.RUNTIME))
                    {
                        Log.FrmWrk.DebugFormat("Ignoring schema: {0} - RUNTIME dyntag", schema.ClassName);
                        continue;
                    }
                    int num = 0;
                    // Reset for each base schema, and stays null outside ShrinkMode, so
                    // GetSerializedData then writes every non-null value.
                    BaseEntity defaults = null;
                    foreach (BaseEntity entity in ctx.GetEntities(schema).OrderBy(e => e.ID).ToList())
                    {
                        EntitySchema owning = entity.VirtualSchema;
                        // An entity of a derived schema tagged RUNTIME is dropped even when its
                        // base schema is not tagged.
                        if (writePublishedOnly && owning.GetTag(DYNTAGS.RUNTIME))
                            continue;
                        if (ShrinkMode && !entity.DoSerializeOnShrink())
                            continue;
                        // Entities are ordered by ID, not by derived type, so a run such as A, B,
                        // A builds a new default entity three times; consecutive entities of one
                        // schema share it.
                        if (ShrinkMode && (defaults == null || !ReferenceEquals(defaults.VirtualSchema, owning)))
                            defaults = DefaultEntity(owning);
                        _WriteEntity(xw, entity, writePublishedOnly, defaults);
                        // Only written entities are counted, so the returned total leaves out
                        // everything skipped above.
                        num++;
                    }
                    Log.FrmWrk.DebugFormat("{0} {1} entities serialized", num, schema.ClassName);
                    count += num;
                }
                xw.WriteEndElement();
            }
            Log.FrmWrk.InfoFormat("{0} entities XML serialized{1} ({2}).", count, ShrinkMode ? " (shrink)" : "", ET.Elapsed);
            return count;
        }

        /// <summary>Writes one entity with all its values as a document of its own.</summary>
        public int SaveEntity(BaseEntity entity, TextWriter writer)
        {
            // Unlike SaveEntities this ignores RUNTIME tags and defaults, writing every value that
            // is not null.
            using (XmlWriter xw = _CreateWriter(writer))
            {
                xw.WriteStartElement(XML_ROOT);
                _WriteEntity(xw, entity, false, null);
                xw.WriteEndElement();
            }
            return 1;
        }

        /// <summary>
        /// CloseOutput = false leaves the caller's writer open when the XmlWriter is disposed. Over
        /// a StringWriter the XML declaration names utf-16, which is why
        /// EntityXMLHandler.SaveEntityXML rewrites it.
        /// </summary>
        private static XmlWriter _CreateWriter(TextWriter writer)
        {
            // Entitize keeps \r in values; CheckCharacters off writes control characters as
            // character references, which the reader below accepts.
            return XmlWriter.Create(writer, new XmlWriterSettings {
                Indent = true, NewLineHandling = NewLineHandling.Entitize, CheckCharacters = false, CloseOutput = false });
        }

        private void _WriteEntity(XmlWriter xw, BaseEntity entity, bool writePublishedOnly, BaseEntity defaults)
        {
            EntitySchema schema = entity.VirtualSchema;
            xw.WriteStartElement(schema.ClassName);
            // The "o" round-trip format keeps the DateTime kind, which _LoadEntity restores with
            // DateTimeStyles.RoundtripKind.
            xw.WriteAttributeString(XML_ID, entity.ID.ToString(CultureInfo.InvariantCulture));
            xw.WriteAttributeString(XML_CREATED, entity.Created.ToString("o", CultureInfo.InvariantCulture));
            xw.WriteAttributeString(XML_LASTCHANGED, entity.LastChanged.ToString("o", CultureInfo.InvariantCulture));
            xw.WriteAttributeString(XML_USECOUNT, entity.UseCount.ToString(CultureInfo.InvariantCulture));
            foreach (SchemaDataProperty se in schema.DataProperties)
            {
                // VIRTUAL and excluded properties are never written; on load a VIRTUAL element is
                // ignored anyway.
                if (se.HasTag(DYNTAGS.VIRTUAL) || se.Props.Has(EntityProps.PROP_EXCLUDE_SERIALIZE))
                    continue;
                if (writePublishedOnly && se.HasTag(DYNTAGS.RUNTIME))
                    continue;
                // enumStrings is true here and in _LoadEntity, so enums travel by name and
                // SetSerializedData turns the name back into a number.
                string data = SerializeHelper.GetSerializedData(se, entity, true, defaults);
                if (data == null)
                    continue;
                xw.WriteStartElement(se.Name);
                // LClass names the pointer's target schema for readers of the file; _LoadEntity
                // does not read it.
                if (se is SchemaNavLProperty && ((SchemaNavLProperty)se).TargetSchema != null)
                    xw.WriteAttributeString(XML_LCLASS, ((SchemaNavLProperty)se).TargetSchema.ClassName);
                xw.WriteString(data);
                xw.WriteEndElement();
            }
            xw.WriteEndElement();
        }
        #endregion Save

        #region Load
        /// <summary>
        /// Loads every entity element into ctx (existing IDs are overwritten) and returns how many
        /// were loaded. Elements of unknown classes or without ID are skipped with a warning;
        /// links are taken as stored (EntityContext.VerifyNavLPointers repairs broken ones).
        /// Malformed XML throws.
        /// </summary>
        public int LoadEntities(EntityContext ctx, TextReader source)
        {
            Log.FrmWrk.Debug("Loading EntityXML serialized entities...");
            ASRuntime ET = new ASRuntime();
            // Elements skipped in _LoadEntity are not counted.
            int count = _Load(ctx, source);
            Log.FrmWrk.InfoFormat("{0} entities loaded from EntityXML '{1}' ({2}).", count, DisplayName, ET.Elapsed);
            return count;
        }

        public int LoadEntity(EntityContext ctx, TextReader source)
        {
            return _Load(ctx, source);
        }

        private int _Load(EntityContext ctx, TextReader source)
        {
            XDocument doc;
            // A document containing a DTD throws. CheckCharacters off matches _CreateWriter, so
            // control characters written as character references load again. PreserveWhitespace
            // keeps whitespace-only values, such as a single space, instead of reading them as
            // empty.
            var settings = new XmlReaderSettings { CheckCharacters = false, DtdProcessing = DtdProcessing.Prohibit, IgnoreComments = true };
            using (XmlReader xr = XmlReader.Create(source, settings))
                doc = XDocument.Load(xr, LoadOptions.PreserveWhitespace);

            int count = 0, num = 0;
            // Only direct children of the root are entities, and the root's name is not checked.
            // num counts every element, skipped ones included, so warnings give each element's
            // position in the document.
            foreach (XElement xe in doc.Root.Elements())
            {
                if (_LoadEntity(ctx, xe, num++) != null)
                    count++;
            }
            return count;
        }

        private BaseEntity _LoadEntity(EntityContext ctx, XElement xe, int dbgnum)
        {
            string cn = xe.Name.LocalName;
            string idstr = (string)xe.Attribute(XML_ID);
            long id = SerializeHelper.GetIDValue(idstr);
            // GetIDValue gives 0 for a missing or unparsable ID, e.g. ID="abc", so such elements
            // are skipped like those of unregistered classes.
            if (id == 0 || !ctx.HasRegisteredSchema(cn))
            {
                Log.FrmWrk.WarnFormat("Ignoring unmatched XML element number {0}: {1} ID={2}", dbgnum, cn, idstr);
                return null;
            }

            EntitySchema schema = ctx.GetRegisteredSchema(cn);
            bool isNew;
            BaseEntity entity = GrantEntity(ctx, schema, id, out isNew);
            // A null result is reported as an abstract schema and the element is skipped.
            if (entity == null)
            {
                Log.FrmWrk.DbgAssertFormat("Ignoring abstract XML element number {0}: {1}:{2}", dbgnum, schema.ClassName, id);
                return null;
            }
            // Only fires when the entity already existed; loading goes on, and properties without
            // an element in this XML keep their current values.
            Log.FrmWrk.DbgAssertFormat(isNew, "Entity {0} does already exist, will overwrite!", entity);

            string schemaName = entity.VirtualSchema.ClassName;
            string baseSchemaName = entity.VirtualSchema.BaseSchema.ClassName;
            foreach (XElement xp in xe.Elements())
            {
                string key = xp.Name.LocalName;
                // Framework values come only from the attributes below; elements with those names
                // are skipped.
                if (BaseEntity.IsFrameworkProperty(key))
                    continue;
                string val = xp.Value;
                SchemaDataProperty se = entity.VirtualSchema.GetPropertySchema<SchemaDataProperty>(key);
                if (se == null)
                {
                    // RT_-prefixed names only warn; any other unknown name triggers a debug
                    // assertion.
                    if (SerializeHelper.IsWarnExcluded(schemaName, baseSchemaName, key))
                        Log.FrmWrk.WarnFormat("Ignoring unmatched XML element: {0}.{1} = '{2}'", schemaName, key, Log.LimitLength(val, 40));
                    else
                        Log.FrmWrk.DbgAssertFormat("Ignoring unmatched XML element: {0}.{1} = '{2}'", schemaName, key, Log.LimitLength(val, 40));
                    continue;
                }
                if (se.HasTag(DYNTAGS.COMPUTED) || se.HasTag(DYNTAGS.VIRTUAL))
                {
                    Log.FrmWrk.WarnFormat("Ignoring COMPUTED XML element: {0}.{1} = '{2}'", schemaName, key, Log.LimitLength(val, 40));
                    continue;
                }
                // The result is ignored: an unparsable value is logged inside SetSerializedData
                // and the property keeps its previous value.
                SerializeHelper.SetSerializedData(se, entity, val, true);
            }

            // the framework values last, so nothing above can touch them
            DateTime dt;
            // A missing or unparsable Created or LastChanged attribute leaves the entity's current
            // value.
            if (DateTime.TryParse((string)xe.Attribute(XML_CREATED), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt))
                BaseEntity.__SetFrmwkProp(entity, XML_CREATED, dt);
            if (DateTime.TryParse((string)xe.Attribute(XML_LASTCHANGED), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt))
                BaseEntity.__SetFrmwkProp(entity, XML_LASTCHANGED, dt);
            // A missing UseCount attribute parses to 0 and resets the count to 0.
            BaseEntity.__SetFrmwkProp(entity, XML_USECOUNT, SerializeHelper.GetIDValue((string)xe.Attribute(XML_USECOUNT)));
            return entity;
        }
        #endregion Load
    }
}
