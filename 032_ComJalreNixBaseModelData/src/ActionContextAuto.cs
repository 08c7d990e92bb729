/*
 * Defines an entity type derived from ActionContextItem whose schema is built in two stages: the
 * static constructor creates a partial EntitySchema with the CreateEntity factory, and reading
 * Schema finishes it against the base type's schema.
 */
using Com.JalreNix.Util.Entities.Framework;
using System.Diagnostics;
namespace Com.JalreNix.Base.ModelData
{
public class ActionContextAuto : ActionContextItem
{
#region CORE
public ActionContextAuto()
{}

internal static ActionContextAuto CreateEntity()
{return new ActionContextAuto();}

#endregion CORE
#region SCHEMA
private static void InitializeSchema(bool partial = true)
{
if (RawSchema == null)
{RawSchema = new EntitySchema(typeof(ActionContextAuto), CreateEntity, "actioncontextauto", "ActionContextAuto");}
// Finishing waits until Schema is read, which is when ActionContextItem.Schema gets requested;
// once the schema is no longer partial, later reads skip this step.
if (!partial && RawSchema.Partial)
{RawSchema.FinishSchema(ActionContextItem.Schema);}
}

static ActionContextAuto()
{
InitializeSchema();

}

internal static EntitySchema RawSchema {get; private set;}

public static EntitySchema Schema
{
get
{
InitializeSchema(false);
return RawSchema;
}
}

[DebuggerBrowsable(DebuggerBrowsableState.Never)]
public override EntitySchema VirtualSchema
{get {return Schema;}}

[DebuggerBrowsable(DebuggerBrowsableState.Never)]
public EntitySchema StaticSchema
{get {return Schema;}}

public new class SchemaProperties : ActionContextItem.SchemaProperties
{
public SchemaProperties()
{}

}
#endregion SCHEMA

}
}    //end of namespace Com.JalreNix.Base.ModelData
