/*
 * Builds a schema registry for the client model by passing each model type's static Schema to a
 * new SchemaRegistry. Unless the caller opts out, it then publishes that registry through a static
 * property, so other code can reach it without holding the returned instance. Register is the only
 * public entry point. The private helper and the property make up the shared state, which holds
 * whichever registry the most recent opted-in call produced. Code that reads ModelSchemaRegistry
 * must run after Register is called with setDefaultTags true, the default, or it sees null.
 */
using Com.JalreNix.Util.Entities.Framework;
using System.Reflection;

namespace Com.JalreNix.UI.ClientModel
{
    /// <summary>
    /// Has only static members, so it is used without creating instances, and its one piece of
    /// state is the published registry.
    /// </summary>
    public class Generated
    {

        /// <summary>
        /// Every call builds and fills a fresh registry, so two calls give two independent
        /// registries. setDefaultTags only decides whether the result also replaces
        /// ModelSchemaRegistry: Register(false) returns a filled registry and leaves the property
        /// as it was.
        /// </summary>
        public static SchemaRegistry Register(bool setDefaultTags = true)
        {
            // A local instance that shares nothing with earlier calls until it is published below.
            var registry = new SchemaRegistry();
            // Each line reads the static Schema member of one model type, and 72 types are
            // registered this way, one line each. A type left out of this list is not in the
            // registry this method returns.
            registry.RegisterSchema(ActionContext.Schema);
            registry.RegisterSchema(ActionContextAuto.Schema);
            registry.RegisterSchema(ActionContextItem.Schema);
            registry.RegisterSchema(AppStats.Schema);
            registry.RegisterSchema(AzureHomeConnect.Schema);
            registry.RegisterSchema(DecodedSchedule.Schema);
            registry.RegisterSchema(EmailInConnect.Schema);
            registry.RegisterSchema(EmailInInstance.Schema);
            registry.RegisterSchema(EmailOutConnect.Schema);
            registry.RegisterSchema(EntityInfo.Schema);
            registry.RegisterSchema(GlobalSettings.Schema);
            registry.RegisterSchema(IConnect.Schema);
            registry.RegisterSchema(IConnectCred.Schema);
            registry.RegisterSchema(IConnectInstance.Schema);
            registry.RegisterSchema(IConnectSettings.Schema);
            registry.RegisterSchema(IHostConnect.Schema);
            registry.RegisterSchema(ISelection.Schema);
            registry.RegisterSchema(JobControl.Schema);
            registry.RegisterSchema(LicDemo.Schema);
            registry.RegisterSchema(LicFull.Schema);
            registry.RegisterSchema(LicInfo.Schema);
            registry.RegisterSchema(LocalSettings.Schema);
            registry.RegisterSchema(MNActionTarget.Schema);
            registry.RegisterSchema(MNContainerTarget.Schema);
            registry.RegisterSchema(MNRoleActionRestriction.Schema);
            registry.RegisterSchema(MNScriptSequence.Schema);
            registry.RegisterSchema(ParamCredentialRef.Schema);
            registry.RegisterSchema(ParameterInfo.Schema);
            registry.RegisterSchema(ParamProxy.Schema);
            registry.RegisterSchema(ParamQueryRef.Schema);
            registry.RegisterSchema(ParamTargetRef.Schema);
            registry.RegisterSchema(ParamValue.Schema);
            registry.RegisterSchema(ParamValueItem.Schema);
            registry.RegisterSchema(ParamValueItemImpl.Schema);
            registry.RegisterSchema(ParamVariableRef.Schema);
            registry.RegisterSchema(Proxy.Schema);
            registry.RegisterSchema(PSScript.Schema);
            registry.RegisterSchema(PwdConnect.Schema);
            registry.RegisterSchema(QueryAz.Schema);
            registry.RegisterSchema(QueryDir.Schema);
            registry.RegisterSchema(QueryResult.Schema);
            registry.RegisterSchema(QueryScripted.Schema);
            registry.RegisterSchema(RawData.Schema);
            registry.RegisterSchema(Role.Schema);
            registry.RegisterSchema(RoleAssignment.Schema);
            registry.RegisterSchema(RoleClaim.Schema);
            registry.RegisterSchema(ScriptFunction.Schema);
            registry.RegisterSchema(ScriptItem.Schema);
            registry.RegisterSchema(ScriptParameter.Schema);
            registry.RegisterSchema(ScriptProxy.Schema);
            registry.RegisterSchema(ScriptRef.Schema);
            registry.RegisterSchema(ScriptSequence.Schema);
            registry.RegisterSchema(ScriptSpec.Schema);
            registry.RegisterSchema(SelectionChoice.Schema);
            registry.RegisterSchema(SelectionList.Schema);
            registry.RegisterSchema(SelectionQuery.Schema);
            registry.RegisterSchema(SQLConnect.Schema);
            registry.RegisterSchema(SRXParam.Schema);
            registry.RegisterSchema(SRXRequest.Schema);
            registry.RegisterSchema(TagItem.Schema);
            registry.RegisterSchema(Target.Schema);
            registry.RegisterSchema(TargetCoded.Schema);
            registry.RegisterSchema(TargetConnection.Schema);
            registry.RegisterSchema(TargetContainer.Schema);
            registry.RegisterSchema(TargetItem.Schema);
            registry.RegisterSchema(TargetO365.Schema);
            registry.RegisterSchema(TargetServices.Schema);
            registry.RegisterSchema(TargetVariable.Schema);
            registry.RegisterSchema(UserCredentials.Schema);
            registry.RegisterSchema(UserSettings.Schema);
            registry.RegisterSchema(VCConnect.Schema);
            registry.RegisterSchema(WebSvcConnect.Schema);

            // Publishing comes only after all registrations, so the property is never handed a
            // half-filled registry by this method.
            if (setDefaultTags)
                ExtensionPoint_SchemaDynTags(registry);

            return registry;
        }

        /// <summary>
        /// Stores the given registry as the process-wide one and overwrites any earlier value
        /// without checking it.
        /// </summary>
        static void ExtensionPoint_SchemaDynTags(SchemaRegistry reg)
        {
            ModelSchemaRegistry = reg;
        }

        /// <summary>
        /// Only ExtensionPoint_SchemaDynTags can set this, and readers see it through the
        /// ISchemaRegistry interface. It stays null until the first Register call with
        /// setDefaultTags true.
        /// </summary>
        public static ISchemaRegistry ModelSchemaRegistry { get; private set; }
    }

}
