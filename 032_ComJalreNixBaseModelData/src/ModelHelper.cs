using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Base.ModelData
{
  /// <summary>
  /// Helper functions used in model
  /// </summary>
  public static class ModelHelper
  {
    #region typed entity queries

    /// <summary>
    /// Retrieves an entity by ID
    /// </summary>
    /// <returns>The entity or null if it is missing or of the wrong type</returns>
    public static EntityType GetEntityByID<EntityType>(EntityContext ctx, long id) where EntityType : BaseEntity
    {
      EntityType e = null;
      // ID 0 means "no entity", so the lookup is skipped and null is returned.
      if ( id != 0 )
        e = ctx.GetEntity<EntityType>(id);
      return e;
    }

    #endregion

    #region strcoll helpers

    /// <summary>
    /// Retrieves the separator to be used for a strcoll property
    /// </summary>
    /// <param name="prop">The property holding the strcoll</param>
    /// <param name="expectedValue">(optional) the expected separator value (DEBUG compare only)</param>
    /// <returns>The separator to be used for this property (or expectedValue as fallback)</returns>
    public static string GetStrCollSeparator(this PropertySchema prop, string expectedValue = "")
    {
      // A declared STRCOLL tag takes precedence. The expected value is only compared against it in
      // debug checks.
      string separator = prop.GetTag(DYNTAGS.STRCOLL, ""); // get separator definition
      if ( !string.IsNullOrEmpty(separator) )
      { // separator found, check and return it
        if ( !string.IsNullOrEmpty(expectedValue) )
          Log.DALVIREN.DbgAssertFormat(expectedValue.Equals(separator, System.StringComparison.Ordinal), "STRCOLL property {0}.{1}: separator mismatch - declared '{2}', expected '{3}'", prop.Owner.ClassName, prop.Name, separator, expectedValue); // test if expectation still matches declaration
        return separator;
      }
      else // no separator yet
        Log.DALVIREN.DbgAssertFormat("Missing DYNTAGS.STRCOLL tag on {0}.{1} - expected '{2}'!", prop.Owner.ClassName, prop.Name, expectedValue);
      // If no tag is declared, the caller's expected separator is used. With the default argument
      // this is an empty string, so values are joined without a separator.
      return expectedValue; // use expectation as default (until modeldata defines it)
    }

    /// <summary>
    /// Store a strcoll into its define property
    /// </summary>
    /// <param name="entity">The entity containing the strcoll</param>
    /// <param name="prop">The property holding the strcoll</param>
    /// <param name="values">The strcoll values</param>
    /// <param name="expectedSeparator">(optional) the expected strcoll separator (debug compare only)</param>
    public static void SetStrCollProp(this BaseEntity entity, SchemaDataProperty prop, IEnumerable<string> values, string expectedSeparator = "")
    {
      string separator = GetStrCollSeparator(prop, expectedSeparator); // determine used separator
      // An empty values sequence joins to an empty string, which GetStrCollProp reads back as an
      // empty list.
      string strValue = string.Join(separator, values); // combine the collection to a string
      // This check only asserts and does not stop the call. SetData still runs when the type does
      // not match.
      Log.DALVIREN.DbgAssertFormat( prop.ClrType == typeof(string), // basic data type check
        "ModelHelper.SetStrCollProp type mismatch - Property {0}.{1} is not a string collection!",
        prop.Owner.ClassName, prop.Name);
      prop.SetData(entity, strValue); // set combined string
    }

    /// <summary>
    /// Retrieves a strcoll from its defining property
    /// </summary>
    /// <param name="entity">The entity holding the strcoll</param>
    /// <param name="prop">The property holding the strcoll</param>
    /// <param name="expectedSeparator">(optional) the expected strcoll separator (debug compare only)</param>
    /// <returns>A collection of strings representing the strcoll</returns>
    public static IEnumerable<string> GetStrCollProp(this BaseEntity entity, SchemaDataProperty prop, string expectedSeparator = "")
    {
      string separator = GetStrCollSeparator(prop, expectedSeparator); // determine used separator
      Log.DALVIREN.DbgAssertFormat( prop.ClrType == typeof(string), // basic data type check
        "ModelHelper.GetStrCollProp type mismatch - Property {0}.{1} is not a string collection!",
        prop.Owner.ClassName, prop.Name);
      prop.GetData(entity, out string entityData); // fetch combined string
      // Null or empty stored data gives an empty array instead of calling StringToColl.
      if ( string.IsNullOrEmpty(entityData) )
        return new string[0]; // nothing: empty list
      return entityData.StringToColl(separator, false); // create collection from combined string
    }

    /// <summary>
    /// Retrieves the modifier defining if a strcoll is ordered or sorted
    /// </summary>
    /// <param name="prop">The property holding the strcoll</param>
    /// <param name="expectedValue">(optional) the expected ordered state (debug compare only)</param>
    /// <returns>The ordered state for this property (or expectedValue as fallback)</returns>
    /// <remarks>
    /// This can no longer be used as a fallback-switch (like the separator), as sorted lists may be mismatched with the ordered value!
    /// Withj the current rules, we cannot remove this expectation safely, yet.
    /// </remarks>
    public static bool GetStrCollOrdered(PropertySchema prop, bool expectedValue = false)
    {
      // The ordered flag always comes from the schema tag, and the expected value is only
      // compared. Unlike the separator, a mismatch is not replaced by the expectation.
      bool ordered = prop.GetTag(DYNTAGS.ORDERED, false); // get sorted state
      Log.DALVIREN.DbgAssertFormat(expectedValue.Equals(ordered), "STRCOLL property {0}.{1}: ORDERED mismatch - declared '{2}', expected '{3}'", prop.Owner.ClassName, prop.Name, ordered, expectedValue); // test if expectation still matches declaration
      return ordered;
    }

    /// <summary>
    /// Trims a strcoll and removes invalid and duplicated entries
    /// </summary>
    /// <param name="values">The collection of names to trim</param>
    /// <param name="ordered">True if strcoll is ordered, false if it is sorted</param>
    /// <returns>The trimmed collection</returns>
    public static IEnumerable<string> TrimStrCollValues(IEnumerable<string> values, bool ordered)
    {
      return values.TrimFilter(ordered); // directly forward and let strhelper do the work
    }

    /// <summary>
    /// Store a strcoll into its define property, just like SetStrCollProp, but trims all invalid and duplicated entries
    /// </summary>
    /// <param name="entity">The entity containing the strcoll</param>
    /// <param name="prop">The property holding the strcoll</param>
    /// <param name="values">The strcoll values</param>
    /// <param name="expectedSeparator">(optional) the expected strcoll separator (debug compare only)</param>
    /// <param name="expectedOrdered">(optional) the expected ordered state (debug compare only)</param>
    public static void SetStrCollPropTrimmed(BaseEntity entity, SchemaDataProperty prop, IEnumerable<string> values, string expectedSeparator = "", bool expectedOrdered = false)
    {
      bool ordered = GetStrCollOrdered(prop, expectedOrdered); // determine if this is ordered or sorted collection
      // Filtering happens before joining, so duplicate and invalid entries never reach the stored
      // string.
      values = values.TrimFilter(ordered); // let strhelper remove all duplicated or invalid entries
      string separator = GetStrCollSeparator(prop, expectedSeparator); // determine used separator
      string strValue = string.Join(separator, values); // combine the collection to a string
      Log.DALVIREN.DbgAssertFormat(prop.ClrType == typeof(string), // basic data type check
        "ModelHelper.SetStrCollProp type mismatch - Property {0}.{1} is not a string collection!",
        prop.Owner.ClassName, prop.Name);
      prop.SetData(entity, strValue); // set combined string
    }

    /// <summary>
    /// Retrieves a strcoll from its defining property, just like GetStrCollProp, but trims all invalid and duplicated entries
    /// 
    /// Additionally, this trims all empty collection strings ",,,,,"
    /// </summary>
    /// <param name="entity">The entity holding the strcoll</param>
    /// <param name="prop">The property holding the strcoll</param>
    /// <param name="expectedSeparator">(optional) the expected strcoll separator (debug compare only)</param>
    /// <param name="expectedOrdered">(optional) the expected ordered state (debug compare only)</param>
    /// <returns>A collection of strings representing the strcoll</returns>
    public static IEnumerable<string> GetStrCollPropTrimmed(this BaseEntity entity, SchemaDataProperty prop, string expectedSeparator = "", bool expectedOrdered = false)
    {
      bool ordered = GetStrCollOrdered(prop, expectedOrdered); // determine if this is ordered or sorted collection
      string separator = GetStrCollSeparator(prop, expectedSeparator); // determine used separator
      Log.DALVIREN.DbgAssertFormat(prop.ClrType == typeof(string), // basic data type check
        "ModelHelper.GetStrCollProp type mismatch - Property {0}.{1} is not a string collection!",
        prop.Owner.ClassName, prop.Name);
      prop.GetData(entity, out string entityData); // fetch combined string
      // GetTrimmed is applied first so that whitespace-only content counts as empty and gives an
      // empty list.
      if ( string.IsNullOrEmpty(entityData.GetTrimmed("")) )
        return new string[0]; // nothing: empty list
      // An ordered collection passes "" and a sorted one passes null, so StringToColl keeps the
      // stored order or sorts the values.
      return entityData.StringToColl(separator, true, ordered ? "" : null); // create collection from combined string, force sorting ('') when in sorted mode (null)
    }

    #endregion

    #region ParameterSet-Handling

    /// <summary>
    /// Compiles a collection of parameterset-names into a combined string for storage in the DB
    /// </summary>
    /// <remarks>
    /// Contrary to other strcolls, we do NOT trim this list. Actual checks are expected somewhere else.
    /// </remarks>
    /// <param name="sep">Override for the target separator if the regular one shall be used</param>
    private static string _CompileToParameterSetString(IEnumerable<string> pSets, string sep)
    {
      // This copy lets the single-entry case add an element without changing the caller's
      // sequence.
      List<string> sets = new List<string>(pSets);  // Copy to be able to modify the pSets
      // "+" as name of a parameter set was replaced by "," over time.
      // To support existing script, which are still using the old form of multiple names
      // we check here if one of the sets contains a comma. If none of the sets contains a comma, the form of the sets is used.
      if ( !string.Join("", sets).Contains(",") )
        return string.Join( ",", sets ); // old form of psets returned, because no comma is found in names or separator
      else // at least one of the names contains a comma
      {
        if ( sets.Count == 1 )
          sets.Add(""); // It should not be possible that strings without separator are created with a strcoll
        // Compile the parameter sets
        return string.Join( sep, sets );
      }
    }

    /// <summary>
    /// Split for collections of parameterset-names for internal inspection of the DB stored inteergated string
    /// </summary>
    /// <param name="value">String that stores parameter set names</param>
    /// <param name="sep">Override for the separator if the regular one shall be used</param>
    public static IEnumerable<string> DecompileParameterSet(string value, string sep = "\n")
    {
      // "+" as name of a parameter set was replaced by "," over time.
      // To support existing script, which are still using the old form of multiple names
      // we check here if one of the sets contains a comma. If none of the sets contains a comma, the form of the sets is used.
      if ( value == null )
        return new string[0]; // nothing stored: empty list
      if ( value.Contains(sep) == false )
        sep = ",";
      // Only the first character of the separator is used for splitting. A multi-character
      // separator is tested as a whole above but split on its first character only.
      return value.StringToColl(sep[0], true);
    }

    /// <summary>
    /// Check if a ParameterSet is contained in a string that lists all ParameterSets of an entity
    /// </summary>
    /// <param name="pSets">String that stores all ParameterSets of an entity</param>
    /// <param name="parameterset">Name of ParameterSet for test</param>
    /// <param name="separator">ParameterSet names separator</param>
    private static bool _ParameterSetContains(string pSets, string parameterset, string separator)
    {
      List<string> sets = DecompileParameterSet(pSets, separator).ToList();
      // Names match without regard to case, so "Default" and "default" count as the same parameter
      // set.
      return sets.Contains( parameterset, System.StringComparer.InvariantCultureIgnoreCase );
    }

    /// <summary>
    /// Retrieves the ParameterSets of an entity and checks if a given one is contained
    /// </summary>
    /// <remarks>
    /// Mainly designed to be used in combination with BaseEntity.ApplyChanges.
    /// </remarks>
    /// <param name="parameterset">Name of ParameterSet we want to check (w/o z:)</param>
    public static bool ParameterSetContains(string parameterset, BaseEntity entity, SchemaDataProperty prop, string expectedSeparator = "")
    {
      prop.GetData(entity, out string entityData); // fetch all psets combined string
      string separator = GetStrCollSeparator(prop, expectedSeparator); // determine used separator
      return _ParameterSetContains(entityData, parameterset, separator);
    }

    /// <summary>
    /// Takes a collection of ParameterSets and stores the result combined in its define property
    /// </summary>
    /// <param name="entity">The entity containing the ParameterSet property</param>
    /// <param name="prop">The property holding all ParameterSets</param>
    /// <param name="values">Names of all ParameterSets of the entity</param>
    /// <param name="expectedSeparator">(optional) the expected strcoll separator (debug compare only)</param>
    public static void CompileToParameterSetString(this BaseEntity entity, SchemaDataProperty prop, IEnumerable<string> values, string expectedSeparator = "")
    {
      string separator = GetStrCollSeparator( prop, expectedSeparator ); // determine used separator
      string combinedString = _CompileToParameterSetString( values, separator );

      Log.DALVIREN.DbgAssertFormat(prop.ClrType == typeof(string),  // basic data type check
        "ModelHelper.SetStrCollProp type mismatch - Property {0}.{1} is not a string collection!",
        prop.Owner.ClassName, prop.Name);
      prop.SetData(entity, combinedString); // set combined string
    }

    #endregion

    #region entity query helpers

    /// <summary>
    /// Retrieves a new collection that only contains unique entities
    /// </summary>
    public static IEnumerable<EntityType> GetUnique<EntityType>(IEnumerable<EntityType> entities) where EntityType : BaseEntity
    {
      // The SparseArray handles the deduplication; Values is returned as the unique collection.
      SparseArray<EntityType> data = new SparseArray<EntityType>(entities);
      return data.Values;
    }

    /// <summary>
    /// Retrieves a new collection that has been sorted per entity ID/DisplayName
    /// </summary>
    /// <param name="entities">The original collection of entities</param>
    /// <param name="sorter">The type of sorting to apply</param>
    public static IEnumerable<EntityType> GetSorted<EntityType>(IEnumerable<EntityType> entities, EntitySorter sorter) where EntityType : BaseEntity
    {
      switch ( sorter )
      {
        // OrderBy is deferred and stable, so entities with equal keys keep their input order and
        // the sort runs each time the result is enumerated.
        case EntitySorter.byID: return entities.OrderBy(e => e.ID);
        case EntitySorter.byName: return entities.OrderBy(e => e.DisplayName);
        // Unknown sorter values fall through to keep and return the input sequence unchanged.
        default:
        case EntitySorter.keep: return entities;
      }
    }

    /// <summary>
    /// These sorters are supported for ordering entities in GetSorted
    /// </summary>
    public enum EntitySorter { keep, byID, byName, None = keep }

    /// <summary>
    /// Applies checks and ordering to an entity collection
    /// </summary>
    /// <param name="entities">The collection of entities to check and sort</param>
    /// <param name="unique">If True, all zombies and duplicated entries are removed</param>
    public static IEnumerable<EntityType> ValidateEntityList<EntityType>(IEnumerable<EntityType> entities, bool unique = false, EntitySorter sorter = EntitySorter.keep) where EntityType : BaseEntity
    {
      // Zombies are removed before the uniqueness filter, so a zombie never stands in for a live
      // duplicate.
      entities = entities.Where(e => !e.IsZombie()); // remove zombies
      if ( unique )
        entities = GetUnique(entities); // filter duplicated entities
      return GetSorted(entities, sorter); // apply ordering
    }

    #endregion

    #region entity tag helpers

    /// <summary>
    /// Converts a collection of TagItems into a display string of the tag names
    /// </summary>
    /// <para>
    /// ALL callers are supposed to use IDList methodologies instead, this is deprecated but must stay until everything was fixed!
    /// </para>
    public static string ToTagNames(IEnumerable<TagItem> tags)
    {
      // Tags are sorted case-insensitively by display name before the display list is built.
      return IDList.DisplayList(tags.OrderBy(t => t.DisplayName.ToLowerInvariant()), null);
    }

    /// <summary>
    /// Provides a valid collection of TagItems for an entity by validating an IDLIST_Tags string
    /// </summary>
    public static IEnumerable<TagItem> ToValidTags(string IDLIST_Tags, EntityContext ctx)
    {
      // The last two ToEntities flags are the same in every tag conversion in this class.
      return IDList.ToEntities<TagItem>( IDLIST_Tags, ctx, true, true ); // use landing zone for incompatible tag files (legacy constants, requires deserialization)
    }

    /// <summary>
    /// Provides a new IDLIST_Tags string that only contains valid IDs / TagItems
    /// </summary>
    public static string ValidateTagIDs(string IDLIST_Tags, EntityContext ctx)
    {
      return ToValidTags(IDLIST_Tags, ctx).ToSerializedIDs(true);
    }

    public static string ToTagNames(string IDLIST_Tags, EntityContext ctx)
    {
      return ToTagNames(ToValidTags(IDLIST_Tags, ctx));
    }

    public static string ToTagNames(IIDListTags entityWithTags, EntityContext ctx)
    {
      return ToTagNames(entityWithTags.IDLIST_Tags, ctx);
    }

    public static IEnumerable<TagItem> AddTag(string IDLIST_Tags, TagItem tagToAdd, EntityContext ctx)
    {
      // A null tag becomes ID 0, which the ID-based overload ignores.
      return AddTag( IDLIST_Tags, tagToAdd != null ? tagToAdd.ID : 0, ctx );
    }
    public static IEnumerable<TagItem> AddTag(string IDLIST_Tags, long tagIDToAdd, EntityContext ctx)
    {
      return AddTag( IDList.ToIDs(IDLIST_Tags, ',').ToList(), tagIDToAdd, ctx ); 
    }
    public static IEnumerable<TagItem> AddTag(IEnumerable<TagItem> tags, long tagIDToAdd, EntityContext ctx)
    {
      return AddTag( tags.ToIDs(), tagIDToAdd, ctx );
    }
    public static IEnumerable<TagItem> AddTag(IEnumerable<long> tagids, long tagIDToAdd, EntityContext ctx)
    {
      List<long> newids = tagids.ToList();
      // ID 0 is never added, and an ID that is already present is not added twice.
      if ( tagIDToAdd != 0 )
      {
        if ( !newids.Contains(tagIDToAdd) )
        {
          newids.Add(tagIDToAdd);
        }
      }
      return IDList.ToEntities<TagItem>(newids, ctx, true, true); // use landing zone for incompatible tag files (legacy constants, requires deserialization)
    }

    public static IEnumerable<TagItem> RemoveTag(string IDLIST_Tags, long tagIDToRemove, EntityContext ctx)
    {
      return RemoveTag( IDList.ToIDs(IDLIST_Tags, ',').ToList(), tagIDToRemove, ctx );
    }
    public static IEnumerable<TagItem> RemoveTag(IEnumerable<long> tagids, long tagIDToRemove, EntityContext ctx)
    {
      List<long> newids = tagids.ToList();
      // The requested tag ID is removed from the list if it is present.
      if ( newids.Contains(tagIDToRemove) )
      {
        newids.Remove(tagIDToRemove);
      }
      return IDList.ToEntities<TagItem>(newids, ctx, true, true); // use landing zone for incompatible tag files (legacy constants, requires deserialization)
    }

    public static IEnumerable<TagItem> GetConsolidatedTags<EntityType>(IEnumerable<EntityType> items, EntityContext ctx, EntitySorter sorter = EntitySorter.keep, IEnumerable<TagItem> initialTags = null) where EntityType : BaseEntity, IIDListTags
    {
      // initialTags are included first, and the tags of each item are merged with TryAdd.
      SparseArray<TagItem> tags = new SparseArray<TagItem>(initialTags);
      foreach ( EntityType item in items )
      {
        var newTags = ToValidTags(item.IDLIST_Tags, ctx);
        tags.TryAdd(newTags);
      }
      // ToList materializes the result so the sort runs only once.
      return GetSorted(tags.Values, sorter).ToList();
    }

    #endregion

    #region object helpers

    /// <summary>
    /// Retrieves a script version string as used in object communication
    /// </summary>
    public static string GetScriptVersionString(PSScript script)
    {
      // The sortable "s" format has no zone designator, so "Z" is appended. Example:
      // 2020-01-02T03:04:05 becomes "2020-01-02T03:04:05Z".
      return script.RT_LastEdited.ToString( "s", DateTimeFormatInfo.InvariantInfo ) + "Z";
    }

    /// <summary>
    /// Retrieves a script version string as used in script files
    /// </summary>
    public static string GetScriptVersionFileString(PSScript script)
    {
      return script.RT_LastEdited.Date2FileVersion();
    }

    #endregion

    #region basic model helpers

    /// <summary>
    /// Refreshes tag IDs in script entity and cache
    /// </summary>
    public static void StoreTagIDs(ScriptRef script, string tagids)
    {
      script.IDLIST_Tags = tagids;
#pragma warning disable CS0612 // Will alter the cache, will update on its own when saving
      // The proxy is updated as well so that cached tag data matches the script.
      ScriptProxy sp = script.GetMyScriptProxy();
      if ( sp != null ) // maybe null if this call was triggered for editing
        sp.IDLIST_Tags = tagids;
#pragma warning restore CS0612
    }

    #endregion

    #region SelectionQuery

    /// <summary>
    /// Retrieves the credentials of a selection
    /// </summary>
    /// <returns>The query credentials (will use default AZ cred for QueryAz!), or null</returns>
    public static UserCredentials GetQueryCred(SelectionQuery sel)
    {
      if ( sel == null )
        return null;
#pragma warning disable CS0612 // Targetitem can be directly retrieved
      TargetItem tgtitem = sel.MyTargetItem;
      // For QueryAz with a target item, the default credential of the target is used instead of
      // the query's own credential.
      if ( sel is QueryAz && tgtitem != null )
        return tgtitem.MyDefaultUserCredential;
      else
        return sel.MyUserCredential;
#pragma warning restore CS0612
    }
    /// <summary>
    /// Retrieves a cred string fro a selection (extended name string!)
    /// </summary>
    public static string GetQueryCredName(this SelectionQuery sel)
    {
      return GetCredNameString( GetQueryCred(sel) );
    }
    public static string GetCredNameString(UserCredentials cred)
    {
      // The result has the form "ClassKey:ID" from the UserCredentials schema key and the ID. A
      // null credential gives null.
      return cred == null ? null : string.Format("{0}:{1}", UserCredentials.RawSchema.ClassKey, cred.ID);
    }

    #endregion

    #region helpers for access control

    /// <summary>
    /// Schema to load entity data via predicates
    /// </summary>
    public static SchemaRegistry GetEntityInfoRegistry()
    {
      SchemaRegistry reg = new SchemaRegistry();
      reg.RegisterSchema(EntityInfo.Schema);
      return reg;
    }

    /// <summary>
    /// Only to be used as most readable form of "Private Ownership" switches
    /// </summary>
    public static bool IsPrivate(RoleAssignment owner)
    {
      return owner != null;
    }
    /// <summary>
    /// Only to be used as most readable form of "Private Ownership" switches
    /// </summary>
    public static bool IsPrivate(long ownerID)
    {
      // Any owner ID other than NullID counts as private ownership.
      return ownerID != WellKnownIDs.NullID;
    }
    /// <summary>
    /// Only to be used as most readable form of "Public Ownership" switches
    /// </summary>
    public static bool IsPublic(RoleAssignment owner)
    {
      return !IsPrivate(owner);
    }
    /// <summary>
    /// Only to be used as most readable form of "Public Ownership" switches
    /// </summary>
    public static bool IsPublic(long ownerID)
    {
      return !IsPrivate(ownerID);
    }

    /// <summary>
    /// Only to be used as source for MyOwner_ID assignments
    /// </summary>
    public static long GetOwnerSpecifier(this RoleAssignment owner)
    {
      // Public ownership is stored as NullID, which IsPrivate(long) reads back as public.
      if ( owner == null )
        return WellKnownIDs.NullID;
      return owner.ID;
    }

    /// <summary>
    /// Only to be used for debug output or error messages
    /// </summary>
    public static string GetOwnerDbgString(this RoleAssignment owner)
    {
      return owner != null ? string.Format("private for '{0}'", owner.DisplayName) : "public";
    }

    /// <summary>
    /// Tests if an entity exists and is not privately owned
    /// </summary>
    public static bool IsPublicEntity(BaseOwnedEntity entity)
    {
      return entity != null && !entity.IsOwnedPrivate();
    }

    /// <summary>
    /// Retrieves the ownership of an entity; does not alter it!
    /// </summary>
    public static RoleAssignment GetEntityOwner(BaseOwnedEntity entity)
    {
      return (entity != null) ? entity.GetMyOwner<RoleAssignment>()
                              : null;
    }
    public static void SetEntityOwner(BaseOwnedEntity entity, RoleAssignment owner)
    {
      if ( entity != null )
        entity.SetMyOwner(owner);
    }

    /// <summary>
    /// Retrieves the owner account for an owner ID
    /// </summary>
    public static RoleAssignment GetOwner(long ownerID, EntityContext ctx)
    {
      return ctx.GetEntity<RoleAssignment>( ownerID );
    }

    /// <summary>
    /// Returns a displayable name string for the owner of an entity
    /// </summary>
    public static string GetOwnerName(RoleAssignment owner)
    {
      return ( owner == null ) ? string.Empty : owner.DisplayName;
    }

    /// <summary>
    /// Returns a displayable name string for the owner of an entity
    /// </summary>
    public static string GetOwnerName(long ownerID, EntityContext ctx)
    {
      // Public IDs give an empty name. A private ID without a context gives null, which lets
      // callers tell "unknown" apart from "public".
      if ( IsPublic(ownerID) )
        return GetOwnerName( (RoleAssignment) null );
      else if ( ctx != null )
        return GetOwnerName( GetOwner(ownerID, ctx) );
      else
        return null;
    }

    /// <summary>
    /// Returns a displayable name string for the owner of an entity
    /// </summary>
    public static string GetOwnerName(BaseOwnedEntity entity, EntityContext ctx = null)
    {
      if ( entity == null || !entity.IsOwnedPrivate() )
        return GetOwnerName( (RoleAssignment) null );

      RoleAssignment owner = null;
      // Live entities resolve their owner directly. Zombies need the context to look up
      // MyOwner_ID, and without it the name is empty.
      if ( !entity.IsZombie() )
        owner = entity.GetMyOwner<RoleAssignment>();
      else if ( ctx != null )
        owner = GetOwner( entity.MyOwner_ID, ctx );
      return GetOwnerName(owner);
    }

    /// <summary>
    /// Transfers one owned entity to another one - including owner name
    /// </summary>
    public static bool TransferOwner(BaseOwnedEntity from, BaseOwnedEntity to, EntityContext roleCtx = null)
    {
      // from and to must not be null. The return value is true only if an owner was transferred.
      RoleAssignment owner = from.GetMyOwner<RoleAssignment>(roleCtx);
      to.SetMyOwner( owner );
      to.RT_OwnerName = GetOwnerName(owner);
      return owner != null;
    }

    /// <summary>
    /// Tests if an account is the direct owner of an entity
    /// </summary>
    public static bool IsOwner(RoleAssignment account, BaseOwnedEntity entity)
    {
      if ( entity == null )
        return false;
      return IsOwnerAccount( account, entity.MyOwner_ID );
    }

    /// <summary>
    /// Tests if a either public or an account (TEAM only) is the direct owner
    /// </summary>
    public static bool IsOwnerAccount(RoleAssignment account, long ownerID)
    {
      // A null account maps to NullID, so it counts as the owner of public entities.
      return ownerID == GetOwnerSpecifier(account);
    }

    /// <summary>
    /// Tests if any of the accounts (TEAM only) owns this entity
    /// </summary>
    public static bool HasSuchOwner(IEnumerable<RoleAssignment> accounts, BaseOwnedEntity entity)
    {
      // Public or missing entities never count as owned by any account, even though IsOwnerAccount
      // would match a null account against NullID.
      if ( entity == null || !entity.IsOwnedPrivate() )
        return false;      
      return HasSuchOwner(accounts, entity.MyOwner_ID);
    }
    /// <summary>
    /// Tests if any of the accounts (TEAM only) owns this entity
    /// </summary>
    public static bool HasSuchOwner(IEnumerable<RoleAssignment> accounts, long ownerID)
    {
      foreach ( RoleAssignment account in accounts )
      {
        // These checks only assert in debug. The sequence is enumerated twice, here and in Any
        // below.
        Log.DALVIREN.DbgAssertFormat( WellKnownIDs.IsATEAMAccount(account), "Internal error: Non-team account in HasSuchOwner: {0}", account.ToStringD() );
      }
      return accounts.Any( account => IsOwnerAccount(account, ownerID) );
    }

    /// <summary>
    /// Tests if some entity is either public or has the exactly right owner for the parent item
    /// </summary>
    public static bool PublicOrHasParentOwner(BaseOwnedEntity child, long parentOwner)
    {
      if ( child == null || !child.IsOwnedPrivate() )
        return true;
      // A private child must have exactly the parent's owner ID. A public parent has NullID, so it
      // never matches a private child.
      return child.MyOwner_ID == parentOwner;
    }

    /// <summary>
    /// Tests if some entity is either public or has the exactly right owner for the parent item
    /// </summary>
    public static bool PublicOrHasParentOwner(BaseOwnedEntity child, BaseOwnedEntity parent)
    {
      // A missing parent fails the check even when the child is public.
      if ( parent == null )
        return false;
      return PublicOrHasParentOwner(child, parent.MyOwner_ID);
    }

    /// <summary>
    /// Tests if some entity is either public or has the exactly right owner for the parent item
    /// </summary>
    public static bool PublicOrHasParentOwner<EntityType>(long childID, BaseOwnedEntity parent, EntityContext ctx = null)
    where EntityType : BaseOwnedEntity
    {
      // Child ID 0 means no child is referenced, which counts as acceptable.
      if ( childID == 0 )
        return true;
      if ( ctx == null )
        ctx = parent.GetContext();
      // If the assertion fails because there is no context, the check returns false.
      if ( !Log.DALVIREN.DbgAssertFormat(ctx != null, "Internal error: Can't check owner without ctx: {0} ({1})", BaseEntity.DbgString<EntityType>(childID), parent ) )
        return false;
      return PublicOrHasParentOwner( ctx.GetEntity<EntityType>(childID), parent );
    }

    /// <summary>
    /// Retrieves the display name of a child entity for owner mismatch messages
    /// </summary>
    public static string DbgGetParentOwnerError<EntityType>(long childID, BaseOwnedEntity parent, EntityContext ctx = null)
    where EntityType : BaseOwnedEntity
    {
      if ( ctx == null )
        ctx = parent.GetContext();
      if ( ctx != null )
      {
        EntityType e = ctx.GetEntity<EntityType>(childID);
        if ( e != null )
          return e.DisplayName;
      }
      return string.Empty;
    }

    /// <summary>
    /// Tests if some collection of entities is either public or has the exactly right owner for the parent item
    /// </summary>
    public static bool PublicOrHaveParentOwner(IEnumerable<BaseOwnedEntity> children, BaseOwnedEntity parent)
    {
      // An empty children collection gives true.
      return children.All( child => PublicOrHasParentOwner(child, parent) );
    }

    /// <summary>
    /// Retrieves the display name of the first child that is neither public nor has the owner of the parent item
    /// </summary>
    public static string DbgGetParentOwnerError(IEnumerable<BaseOwnedEntity> children, BaseOwnedEntity parent)
    {
      BaseOwnedEntity e = children.Where( c => !PublicOrHasParentOwner(c, parent) ).FirstOrDefault();
      return e != null ? e.DisplayName : "";
    }

    /// <summary>
    /// Tests if an account is allowed to do some action at all
    /// </summary>
    public static bool SupportingAllowedActions(this RoleAssignment account)
    {
      return WellKnownIDs.IsAnOPERATORAccount(account) || 
             WellKnownIDs.IsAnENDUSERAccount(account)  || 
             WellKnownIDs.IsATEAMAccount(account);
    }

    /// <summary>
    /// Tests if an collection of accounts is allowed to do some action at all
    /// </summary>
    public static bool SupportingAllowedActions(IEnumerable<RoleAssignment> accounts)
    {
      // Every account must qualify. An empty collection gives true.
      return !accounts.Any( a => !SupportingAllowedActions(a) );
    }

    #endregion
  }
}
