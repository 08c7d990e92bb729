#region AUTO GENERATED

namespace Com.JalreNix.Base.ModelData
{
    using Com.JalreNix.Util.Entities.Framework;

    /// <summary>
    /// 
    ///  <para> 
    ///  Authoritative, Generated Schema Initialization
    ///  </para>
    /// 
    /// </summary>
    public class Generated
    {
        /// <summary> 
        /// Create and register a complete SchemaRegistry, 
        /// optionally registering the default tags.
        /// </summary> 
        public static SchemaRegistry
        Register(bool setDefaultTags = true)
        {
            SchemaRegistry reg = new SchemaRegistry();
            reg.RegisterSchema(ActionContext.Schema); 
            reg.RegisterSchema(ActionContextAuto.Schema); 
            reg.RegisterSchema(ActionContextItem.Schema); 
            reg.RegisterSchema(AppStats.Schema); 
            reg.RegisterSchema(AzureHomeConnect.Schema); 
            reg.RegisterSchema(DecodedSchedule.Schema); 
            reg.RegisterSchema(EmailInConnect.Schema); 
            reg.RegisterSchema(EmailInInstance.Schema); 
            reg.RegisterSchema(EmailOutConnect.Schema); 
            reg.RegisterSchema(EntityInfo.Schema); 
            reg.RegisterSchema(GlobalSettings.Schema); 
            reg.RegisterSchema(IConnect.Schema); 
            reg.RegisterSchema(IConnectCred.Schema); 
            reg.RegisterSchema(IConnectInstance.Schema); 
            reg.RegisterSchema(IConnectSettings.Schema); 
            reg.RegisterSchema(IHostConnect.Schema); 
            reg.RegisterSchema(ISelection.Schema); 
            reg.RegisterSchema(JobControl.Schema); 
            reg.RegisterSchema(LicDemo.Schema); 
            reg.RegisterSchema(LicFull.Schema); 
            reg.RegisterSchema(LicInfo.Schema); 
            reg.RegisterSchema(LocalSettings.Schema); 
            reg.RegisterSchema(MNActionTarget.Schema); 
            reg.RegisterSchema(MNContainerTarget.Schema); 
            reg.RegisterSchema(MNRoleActionRestriction.Schema); 
            reg.RegisterSchema(MNScriptSequence.Schema); 
            reg.RegisterSchema(ParamCredentialRef.Schema); 
            reg.RegisterSchema(ParameterInfo.Schema); 
            reg.RegisterSchema(ParamProxy.Schema); 
            reg.RegisterSchema(ParamQueryRef.Schema); 
            reg.RegisterSchema(ParamTargetRef.Schema); 
            reg.RegisterSchema(ParamValue.Schema); 
            reg.RegisterSchema(ParamValueItem.Schema); 
            reg.RegisterSchema(ParamValueItemImpl.Schema); 
            reg.RegisterSchema(ParamVariableRef.Schema); 
            reg.RegisterSchema(Com.JalreNix.Util.Entities.Framework.Proxy.Schema); 
            reg.RegisterSchema(PSScript.Schema); 
            reg.RegisterSchema(PwdConnect.Schema); 
            reg.RegisterSchema(QueryAz.Schema); 
            reg.RegisterSchema(QueryDir.Schema); 
            reg.RegisterSchema(QueryResult.Schema); 
            reg.RegisterSchema(QueryScripted.Schema); 
            reg.RegisterSchema(RawData.Schema); 
            reg.RegisterSchema(Role.Schema); 
            reg.RegisterSchema(RoleAssignment.Schema); 
            reg.RegisterSchema(RoleClaim.Schema); 
            reg.RegisterSchema(ScriptFunction.Schema); 
            reg.RegisterSchema(ScriptItem.Schema); 
            reg.RegisterSchema(ScriptParameter.Schema); 
            reg.RegisterSchema(ScriptProxy.Schema); 
            reg.RegisterSchema(ScriptRef.Schema); 
            reg.RegisterSchema(ScriptSequence.Schema); 
            reg.RegisterSchema(ScriptSpec.Schema); 
            reg.RegisterSchema(SelectionChoice.Schema); 
            reg.RegisterSchema(SelectionList.Schema); 
            reg.RegisterSchema(SelectionQuery.Schema); 
            reg.RegisterSchema(SQLConnect.Schema); 
            reg.RegisterSchema(SRXParam.Schema); 
            reg.RegisterSchema(SRXRequest.Schema); 
            reg.RegisterSchema(TagItem.Schema); 
            reg.RegisterSchema(Target.Schema); 
            reg.RegisterSchema(TargetCoded.Schema); 
            reg.RegisterSchema(TargetConnection.Schema); 
            reg.RegisterSchema(TargetContainer.Schema); 
            reg.RegisterSchema(TargetItem.Schema); 
            reg.RegisterSchema(TargetO365.Schema); 
            reg.RegisterSchema(TargetServices.Schema); 
            reg.RegisterSchema(TargetVariable.Schema); 
            reg.RegisterSchema(UserCredentials.Schema); 
            reg.RegisterSchema(UserSettings.Schema); 
            reg.RegisterSchema(VCConnect.Schema); 
            reg.RegisterSchema(WebSvcConnect.Schema); 
            if (setDefaultTags) 
                ExtensionPoint_SchemaDynTags(reg);
            return reg;
        } // end Register()

        /// <summary> 
        /// AUTO-GENERATED - DO NOT EDIT
        /// </summary> 
        static private void ExtensionPoint_SchemaDynTags(SchemaRegistry reg)
        {
            ModelSchemaRegistry = reg; 
            ScriptItem.Schema.SetTag(DYNTAGS.RUNTIME, true); 
            ScriptRef.SchemaProperties.LIST_OutputTypes.SetTag(DYNTAGS.STRCOLL, ","); 
            ScriptRef.SchemaProperties.LIST_ParameterSets.SetTag(DYNTAGS.STRCOLL, "\n"); 
            ScriptSpec.SchemaProperties.IDLIST_Tags.SetTag(DYNTAGS.IDLIST, TagItem.Schema.ClassName); 
            ScriptSpec.SchemaProperties.RT_ErrorMsg.SetTag(DYNTAGS.RUNTIME, true); 
            ScriptSpec.SchemaProperties.RT_IDLIST_ParamIDs.SetTag(DYNTAGS.IDLIST, ScriptParameter.Schema.ClassName); 
            ScriptSpec.SchemaProperties.RT_IDLIST_ParamIDs.SetTag(DYNTAGS.RUNTIME, true); 
            ScriptSpec.SchemaProperties.RT_IDLIST_ParamIDs.SetTag(DYNTAGS.COMPUTED, true); 
            ScriptSpec.SchemaProperties.RT_IDLIST_ParamIDs.SetTag(DYNTAGS.ORDERED, true); 
            ScriptSpec.SchemaProperties.RT_LIST_TagNames.SetTag(DYNTAGS.STRCOLL, ","); 
            ScriptSpec.SchemaProperties.RT_LIST_TagNames.SetTag(DYNTAGS.RUNTIME, true); 
            ScriptSpec.SchemaProperties.RT_LIST_TagNames.SetTag(DYNTAGS.COMPUTED, true); 
            ScriptSpec.SchemaProperties.RT_IDLIST_ScriptIDs.SetTag(DYNTAGS.IDLIST, ScriptRef.Schema.ClassName); 
            ScriptSpec.SchemaProperties.RT_IDLIST_ScriptIDs.SetTag(DYNTAGS.RUNTIME, true); 
            ScriptSpec.SchemaProperties.RT_IDLIST_ScriptIDs.SetTag(DYNTAGS.COMPUTED, true); 
            ScriptSpec.SchemaProperties.MyScriptParameters.SetTag(DYNTAGS.DELETECASCADE, true); 
            ScriptParameter.Schema.SetTag(DYNTAGS.RUNTIME, true); 
            ParameterInfo.Schema.SetTag(DYNTAGS.RUNTIME, true); 
            ScriptParameter.SchemaProperties.ValidateSet.SetTag(DYNTAGS.STRCOLL, "\n"); 
            ScriptParameter.SchemaProperties.LIST_MandatoryParamSetFilter.SetTag(DYNTAGS.STRCOLL, "\n"); 
            ScriptParameter.SchemaProperties.LIST_ParamSetFilter.SetTag(DYNTAGS.STRCOLL, "\n"); 
            ScriptProxy.SchemaProperties.IDLIST_Tags.SetTag(DYNTAGS.IDLIST, TagItem.Schema.ClassName); 
            JobControl.Schema.SetTag(DYNTAGS.RUNTIME, true); 
            JobControl.SchemaProperties.RT_OutResultList.SetTag(DYNTAGS.RUNTIME, true); 
            JobControl.SchemaProperties.RT_OutResultList.SetTag(DYNTAGS.STRCOLL, "\n"); 
            JobControl.SchemaProperties.RT_OutResultList2.SetTag(DYNTAGS.RUNTIME, true); 
            JobControl.SchemaProperties.RT_OutResultList2.SetTag(DYNTAGS.STRCOLL, "\n"); 
            DecodedSchedule.Schema.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContextAuto.Schema.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContext.SchemaProperties.ImportModules.SetTag(DYNTAGS.STRCOLL, ","); 
            ActionContextItem.SchemaProperties.RT_IDLIST_ParamIDs.SetTag(DYNTAGS.IDLIST, ScriptParameter.Schema.ClassName); 
            ActionContextItem.SchemaProperties.RT_IDLIST_ParamIDs.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContextItem.SchemaProperties.RT_IDLIST_ParamIDs.SetTag(DYNTAGS.COMPUTED, true); 
            ActionContextItem.SchemaProperties.RT_IDLIST_ParamIDs.SetTag(DYNTAGS.ORDERED, true); 
            ActionContextItem.SchemaProperties.RT_IDLIST_ArgValues.SetTag(DYNTAGS.IDLIST, ParamValueItem.Schema.ClassName); 
            ActionContextItem.SchemaProperties.RT_IDLIST_ArgValues.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContextItem.SchemaProperties.RT_IDLIST_ArgValues.SetTag(DYNTAGS.COMPUTED, true); 
            ActionContextItem.SchemaProperties.RT_IDLIST_ArgItems.SetTag(DYNTAGS.IDLIST, ParamQueryRef.Schema.ClassName); 
            ActionContextItem.SchemaProperties.RT_IDLIST_ArgItems.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContextItem.SchemaProperties.RT_IDLIST_ArgItems.SetTag(DYNTAGS.COMPUTED, true); 
            ActionContextItem.SchemaProperties.RT_IDLIST_Targets.SetTag(DYNTAGS.IDLIST, TargetItem.Schema.ClassName); 
            ActionContextItem.SchemaProperties.RT_IDLIST_Targets.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContextItem.SchemaProperties.RT_IDLIST_Targets.SetTag(DYNTAGS.COMPUTED, true); 
            ActionContextItem.SchemaProperties.IDLIST_Tags.SetTag(DYNTAGS.IDLIST, TagItem.Schema.ClassName); 
            ActionContextItem.SchemaProperties.IDLIST_Tabs.SetTag(DYNTAGS.IDLIST, TagItem.Schema.ClassName); 
            ActionContextItem.SchemaProperties.RT_LIST_TargetNames.SetTag(DYNTAGS.STRCOLL, "\n"); 
            ActionContextItem.SchemaProperties.RT_LIST_TargetNames.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContextItem.SchemaProperties.RT_LIST_TargetNames.SetTag(DYNTAGS.COMPUTED, true); 
            ActionContextItem.SchemaProperties.RT_TargetType.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContextItem.SchemaProperties.RT_TargetType.SetTag(DYNTAGS.COMPUTED, true); 
            ActionContextItem.SchemaProperties.RT_LIST_CredNames.SetTag(DYNTAGS.STRCOLL, "\n"); 
            ActionContextItem.SchemaProperties.RT_LIST_CredNames.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContextItem.SchemaProperties.RT_LIST_CredNames.SetTag(DYNTAGS.COMPUTED, true); 
            ActionContextItem.SchemaProperties.RT_ScriptName.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContextItem.SchemaProperties.RT_ScriptName.SetTag(DYNTAGS.COMPUTED, true); 
            ActionContextItem.SchemaProperties.RT_ScriptComment.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContextItem.SchemaProperties.RT_ScriptComment.SetTag(DYNTAGS.COMPUTED, true); 
            ActionContextItem.SchemaProperties.RT_RequiresPSCore.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContextItem.SchemaProperties.RT_RequiresPSCore.SetTag(DYNTAGS.COMPUTED, true); 
            ActionContextItem.SchemaProperties.RT_LIST_TagNames.SetTag(DYNTAGS.STRCOLL, ","); 
            ActionContextItem.SchemaProperties.RT_LIST_TagNames.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContextItem.SchemaProperties.RT_LIST_TagNames.SetTag(DYNTAGS.COMPUTED, true); 
            ActionContextItem.SchemaProperties.LIST_TabNames.SetTag(DYNTAGS.STRCOLL, ","); 
            ActionContextItem.SchemaProperties.RT_MyScript.SetTag(DYNTAGS.VIRTUAL, true); 
            ActionContextItem.SchemaProperties.RT_MyScript.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContextItem.SchemaProperties.RT_MyScript.SetTag(DYNTAGS.COMPUTED, true); 
            ActionContextItem.SchemaProperties.RT_ProfileID.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContextItem.SchemaProperties.RT_ProfileID.SetTag(DYNTAGS.COMPUTED, true); 
            ActionContextItem.SchemaProperties.MyMMProfileScriptProxies.SetTag(DYNTAGS.ORDERED, true); 
            ActionContextItem.SchemaProperties.RT_IDLIST_ProfileIDs.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContextItem.SchemaProperties.RT_IDLIST_ProfileIDs.SetTag(DYNTAGS.COMPUTED, true); 
            ActionContextItem.SchemaProperties.RT_IDLIST_ProfileIDs.SetTag(DYNTAGS.IDLIST, ScriptSpec.Schema.ClassName); 
            ActionContextItem.SchemaProperties.RT_IDLIST_ProfileIDs.SetTag(DYNTAGS.ORDERED, true); 
            ActionContextItem.SchemaProperties.RT_ScheduledNext.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContextItem.SchemaProperties.RT_ScheduledNext.SetTag(DYNTAGS.COMPUTED, true); 
            ActionContextItem.SchemaProperties.RT_Runnable.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContext.SchemaProperties.RT_ScheduleState.SetTag(DYNTAGS.RUNTIME, true); 
            ActionContext.SchemaProperties.MyArguments.SetTag(DYNTAGS.DELETECASCADE, true); 
            ParamValueItem.SchemaProperties.RT_MyScriptParameter.SetTag(DYNTAGS.VIRTUAL, true); 
            ParamValueItem.SchemaProperties.RT_MyScriptParameter.SetTag(DYNTAGS.RUNTIME, true); 
            ParamValueItem.SchemaProperties.RT_MyScriptParameter.SetTag(DYNTAGS.COMPUTED, true); 
            ParamTargetRef.SchemaProperties.RT_LIST_TargetNames.SetTag(DYNTAGS.STRCOLL, "\n"); 
            ParamTargetRef.SchemaProperties.RT_LIST_TargetNames.SetTag(DYNTAGS.ORDERED, true); 
            ParamCredentialRef.SchemaProperties.RT_LIST_CredNames.SetTag(DYNTAGS.STRCOLL, "\n"); 
            ParamCredentialRef.SchemaProperties.RT_LIST_CredNames.SetTag(DYNTAGS.ORDERED, true); 
            ParamQueryRef.SchemaProperties.LIST_InputRefs.SetTag(DYNTAGS.IDLIST, ScriptParameter.Schema.ClassName); 
            ParamQueryRef.SchemaProperties.LIST_InputRefs.SetTag(DYNTAGS.STRCOLL, ","); 
            ParamQueryRef.SchemaProperties.LIST_InputRefs.SetTag(DYNTAGS.NOVALIDATE, true); 
            ParamQueryRef.SchemaProperties.MyMMInputRefs.SetTag(DYNTAGS.NOVALIDATE, true); 
            ParamQueryRef.SchemaProperties.ValInputNames.SetTag(DYNTAGS.STRCOLL, ","); 
            ParamQueryRef.SchemaProperties.ValInputNames.SetTag(DYNTAGS.NOVALIDATE, true); 
            ParamQueryRef.SchemaProperties.RT_InputNames.SetTag(DYNTAGS.STRCOLL, ","); 
            ParamQueryRef.SchemaProperties.RT_InputNames.SetTag(DYNTAGS.ORDERED, true); 
            ParamQueryRef.SchemaProperties.RT_CachedKeySet.SetTag(DYNTAGS.STRCOLL, "\n"); 
            ParamQueryRef.SchemaProperties.RT_CachedKeySet.SetTag(DYNTAGS.ORDERED, true); 
            ParamQueryRef.SchemaProperties.RT_CachedDisplaySet.SetTag(DYNTAGS.STRCOLL, "\n"); 
            ParamQueryRef.SchemaProperties.RT_CachedDisplaySet.SetTag(DYNTAGS.ORDERED, true); 
            UserCredentials.SchemaProperties.IDLIST_Tags.SetTag(DYNTAGS.IDLIST, TagItem.Schema.ClassName); 
            UserCredentials.SchemaProperties.RT_Password.SetTag(DYNTAGS.RUNTIME, true); 
            UserCredentials.SchemaProperties.RT_RefMissing.SetTag(DYNTAGS.RUNTIME, true); 
            UserCredentials.SchemaProperties.RT_RefErrorMsg.SetTag(DYNTAGS.RUNTIME, true); 
            UserCredentials.SchemaProperties.RT_LIST_TagNames.SetTag(DYNTAGS.STRCOLL, ","); 
            UserCredentials.SchemaProperties.RT_LIST_TagNames.SetTag(DYNTAGS.RUNTIME, true); 
            UserCredentials.SchemaProperties.RT_LIST_TagNames.SetTag(DYNTAGS.COMPUTED, true); 
            TargetItem.SchemaProperties.IDLIST_Tags.SetTag(DYNTAGS.IDLIST, TagItem.Schema.ClassName); 
            TargetItem.SchemaProperties.RT_LIST_TagNames.SetTag(DYNTAGS.STRCOLL, ","); 
            TargetItem.SchemaProperties.RT_LIST_TagNames.SetTag(DYNTAGS.RUNTIME, true); 
            TargetItem.SchemaProperties.RT_LIST_TagNames.SetTag(DYNTAGS.COMPUTED, true); 
            TargetItem.SchemaProperties.RT_IDLIST_Actions.SetTag(DYNTAGS.IDLIST, ActionContextItem.Schema.ClassName); 
            TargetItem.SchemaProperties.RT_IDLIST_ViaParents.SetTag(DYNTAGS.IDLIST, Target.Schema.ClassName); 
            TargetItem.SchemaProperties.RT_IDLIST_Containers.SetTag(DYNTAGS.IDLIST, TargetContainer.Schema.ClassName); 
            TargetContainer.SchemaProperties.RT_IDLIST_Targets.SetTag(DYNTAGS.IDLIST, Target.Schema.ClassName); 
            TargetContainer.SchemaProperties.RT_IDLIST_Targets.SetTag(DYNTAGS.RUNTIME, true); 
            TargetContainer.SchemaProperties.RT_IDLIST_Targets.SetTag(DYNTAGS.COMPUTED, true); 
            TargetConnection.SchemaProperties.ImplicitImports.SetTag(DYNTAGS.STRCOLL, ","); 
            LocalSettings.Schema.SetTag(DYNTAGS.RUNTIME, true); 
            AppStats.Schema.SetTag(DYNTAGS.RUNTIME, true); 
            AppStats.SchemaProperties.RT_NumActions.SetTag(DYNTAGS.COMPUTED, true); 
            AppStats.SchemaProperties.RT_NumScripts.SetTag(DYNTAGS.COMPUTED, true); 
            AppStats.SchemaProperties.RT_NumTargets.SetTag(DYNTAGS.COMPUTED, true); 
            AppStats.SchemaProperties.RT_NumCreds.SetTag(DYNTAGS.COMPUTED, true); 
            LicInfo.Schema.SetTag(DYNTAGS.RUNTIME, true); 
            GlobalSettings.SchemaProperties.UseExtDB.SetTag(DYNTAGS.RUNTIME, true); 
            GlobalSettings.SchemaProperties.REGScriptMgr.SetTag(DYNTAGS.RUNTIME, true); 
            GlobalSettings.SchemaProperties.REGImportModules.SetTag(DYNTAGS.RUNTIME, true); 
            GlobalSettings.SchemaProperties.REGInternetProxy.SetTag(DYNTAGS.RUNTIME, true); 
            GlobalSettings.SchemaProperties.PasswordServer.SetTag(DYNTAGS.RUNTIME, true); 
            RoleAssignment.SchemaProperties.RT_IDLIST_ActionIDs.SetTag(DYNTAGS.IDLIST, ActionContextItem.Schema.ClassName); 
            RoleAssignment.SchemaProperties.RT_IDLIST_ActionIDs.SetTag(DYNTAGS.RUNTIME, true); 
            RoleAssignment.SchemaProperties.RT_IDLIST_ActionIDs.SetTag(DYNTAGS.COMPUTED, true); 
            RoleAssignment.SchemaProperties.MyRoleClaims.SetTag(DYNTAGS.DELETECASCADE, true); 
            RoleClaim.Schema.SetTag(DYNTAGS.DYNID, true); 
            VCConnect.Schema.SetTag(DYNTAGS.RUNTIME, true); 
            AzureHomeConnect.Schema.SetTag(DYNTAGS.RUNTIME, true); 
            IConnectCred.Schema.SetTag(DYNTAGS.RUNTIME, true); 
            IConnect.SchemaProperties.RT_NoLicense.SetTag(DYNTAGS.RUNTIME, true); 
            ISelection.SchemaProperties.IDLIST_Tags.SetTag(DYNTAGS.IDLIST, TagItem.Schema.ClassName); 
            ISelection.SchemaProperties.ResponseTimeSec.SetTag(DYNTAGS.NOCHANGE, true); 
            ISelection.SchemaProperties.RT_LIST_TagNames.SetTag(DYNTAGS.STRCOLL, ","); 
            ISelection.SchemaProperties.RT_LIST_TagNames.SetTag(DYNTAGS.RUNTIME, true); 
            ISelection.SchemaProperties.RT_LIST_TagNames.SetTag(DYNTAGS.COMPUTED, true); 
            ISelection.SchemaProperties.RT_InputNames.SetTag(DYNTAGS.RUNTIME, true); 
            ISelection.SchemaProperties.RT_InputNames.SetTag(DYNTAGS.STRCOLL, ","); 
            ISelection.SchemaProperties.RT_InputNames.SetTag(DYNTAGS.NOVALIDATE, true); 
            ISelection.SchemaProperties.RT_Cached.SetTag(DYNTAGS.RUNTIME, true); 
            ISelection.SchemaProperties.RT_CacheDirty.SetTag(DYNTAGS.RUNTIME, true); 
            ISelection.SchemaProperties.RT_CacheRefreshed.SetTag(DYNTAGS.RUNTIME, true); 
            ISelection.SchemaProperties.RT_CachedCount.SetTag(DYNTAGS.RUNTIME, true); 
            ISelection.SchemaProperties.RT_CachedKeySet.SetTag(DYNTAGS.RUNTIME, true); 
            ISelection.SchemaProperties.RT_CachedKeySet.SetTag(DYNTAGS.STRCOLL, "\n"); 
            ISelection.SchemaProperties.RT_CachedKeySet.SetTag(DYNTAGS.ORDERED, true); 
            ISelection.SchemaProperties.RT_CachedDisplaySet.SetTag(DYNTAGS.RUNTIME, true); 
            ISelection.SchemaProperties.RT_CachedDisplaySet.SetTag(DYNTAGS.STRCOLL, "\n"); 
            ISelection.SchemaProperties.RT_CachedDisplaySet.SetTag(DYNTAGS.ORDERED, true); 
            ISelection.SchemaProperties.RT_LastErrorMsg.SetTag(DYNTAGS.RUNTIME, true); 
            ISelection.SchemaProperties.RT_LastErrorTime.SetTag(DYNTAGS.RUNTIME, true); 
            ISelection.SchemaProperties.RT_LastResponseTimeMS.SetTag(DYNTAGS.RUNTIME, true); 
            ISelection.SchemaProperties.RT_IDLIST_ActionIDs.SetTag(DYNTAGS.IDLIST, ActionContextItem.Schema.ClassName); 
            ISelection.SchemaProperties.RT_IDLIST_ActionIDs.SetTag(DYNTAGS.RUNTIME, true); 
            ISelection.SchemaProperties.RT_IDLIST_ActionIDs.SetTag(DYNTAGS.COMPUTED, true); 
            SelectionList.SchemaProperties.Keys.SetTag(DYNTAGS.STRCOLL, "\n"); 
            SelectionList.SchemaProperties.Keys.SetTag(DYNTAGS.ORDERED, true); 
            SelectionList.SchemaProperties.Displays.SetTag(DYNTAGS.STRCOLL, "\n"); 
            SelectionList.SchemaProperties.Displays.SetTag(DYNTAGS.ORDERED, true); 
            SelectionChoice.SchemaProperties.RT_IsBuiltIn.SetTag(DYNTAGS.RUNTIME, true); 
            SelectionChoice.SchemaProperties.RT_SourceInfo.SetTag(DYNTAGS.RUNTIME, true); 
            SelectionQuery.SchemaProperties.ValParamInputs.SetTag(DYNTAGS.STRCOLL, "\n"); 
            SelectionQuery.SchemaProperties.ValParamInputs.SetTag(DYNTAGS.ORDERED, true); 
            SelectionQuery.SchemaProperties.ValParamInputs.SetTag(DYNTAGS.NOVALIDATE, true); 
            SelectionQuery.SchemaProperties.ValInputNames.SetTag(DYNTAGS.STRCOLL, ","); 
            SelectionQuery.SchemaProperties.ValInputNames.SetTag(DYNTAGS.ORDERED, true); 
            SelectionQuery.SchemaProperties.ValInputNames.SetTag(DYNTAGS.NOVALIDATE, true); 
            QueryScripted.SchemaProperties.RT_ScriptName.SetTag(DYNTAGS.RUNTIME, true); 
            QueryScripted.SchemaProperties.RT_ScriptName.SetTag(DYNTAGS.COMPUTED, true); 
            QueryScripted.SchemaProperties.RT_RequiresPSCore.SetTag(DYNTAGS.RUNTIME, true); 
            QueryScripted.SchemaProperties.RT_RequiresPSCore.SetTag(DYNTAGS.COMPUTED, true); 
            QueryScripted.SchemaProperties.RT_ScriptID.SetTag(DYNTAGS.RUNTIME, true); 
            QueryScripted.SchemaProperties.MyMMCredsInputs.SetTag(DYNTAGS.NOVALIDATE, true); 
            QueryScripted.SchemaProperties.MyMMProfileScriptProxies.SetTag(DYNTAGS.ORDERED, true); 
            QueryScripted.SchemaProperties.RT_IDLIST_ProfileIDs.SetTag(DYNTAGS.RUNTIME, true); 
            QueryScripted.SchemaProperties.RT_IDLIST_ProfileIDs.SetTag(DYNTAGS.COMPUTED, true); 
            QueryScripted.SchemaProperties.RT_IDLIST_ProfileIDs.SetTag(DYNTAGS.IDLIST, ScriptSpec.Schema.ClassName); 
            QueryScripted.SchemaProperties.RT_IDLIST_ProfileIDs.SetTag(DYNTAGS.ORDERED, true); 
            SelectionQuery.SchemaProperties.ValInputActive.SetTag(DYNTAGS.STRCOLL, ","); 
            QueryAz.SchemaProperties.OptAzKeyJsonProps.SetTag(DYNTAGS.STRCOLL, ","); 
            SelectionQuery.SchemaProperties.ValInputActive.SetTag(DYNTAGS.STRCOLL, ","); 
            QueryDir.SchemaProperties.OptDirKeyJsonProps.SetTag(DYNTAGS.STRCOLL, ","); 
            QueryResult.Schema.SetTag(DYNTAGS.RUNTIME, true); 
            QueryResult.SchemaProperties.KeySet.SetTag(DYNTAGS.STRCOLL, "\n"); 
            QueryResult.SchemaProperties.KeySet.SetTag(DYNTAGS.ORDERED, true); 
            QueryResult.SchemaProperties.DisplaySet.SetTag(DYNTAGS.STRCOLL, "\n"); 
            QueryResult.SchemaProperties.DisplaySet.SetTag(DYNTAGS.ORDERED, true); 
            RawData.Schema.SetTag(DYNTAGS.RUNTIME, true); 
            EntityInfo.Schema.SetTag(DYNTAGS.RUNTIME, true); 
            SRXRequest.Schema.SetTag(DYNTAGS.INTERNAL, true); 
            SRXParam.Schema.SetTag(DYNTAGS.INTERNAL, true); 
            SRXRequest.SchemaProperties.pldSRXProfile.SetTag(DYNTAGS.STRCOLL, ","); 

            ActionContext.SchemaProperties.MyArguments.SetTag(DYNTAGS.AGGREGATE, true); 
            ActionContext.SchemaProperties.MyUserCredential.SetTag(DYNTAGS.AGGREGATE, true); 
            ActionContext.SchemaProperties.MyTargets.SetTag(DYNTAGS.AGGREGATE, true); 
            ActionContext.SchemaProperties.MySelectionChoice.SetTag(DYNTAGS.AGGREGATE, true); 
            ActionContextItem.SchemaProperties.MyScriptProxy.SetTag(DYNTAGS.AGGREGATE, true); 
            ActionContextItem.SchemaProperties.MyMMProfileScriptProxies.SetTag(DYNTAGS.AGGREGATE, true); 
            ParamCredentialRef.SchemaProperties.MyUserCredential.SetTag(DYNTAGS.AGGREGATE, true); 
            ParamTargetRef.SchemaProperties.MyTarget.SetTag(DYNTAGS.AGGREGATE, true); 
            ParamQueryRef.SchemaProperties.MySelection.SetTag(DYNTAGS.AGGREGATE, true); 
            QueryScripted.SchemaProperties.MyScriptProxy.SetTag(DYNTAGS.AGGREGATE, true); 
            QueryScripted.SchemaProperties.MyMMCredsInputs.SetTag(DYNTAGS.AGGREGATE, true); 
            QueryScripted.SchemaProperties.MyMMProfileScriptProxies.SetTag(DYNTAGS.AGGREGATE, true); 
            SelectionQuery.SchemaProperties.MyTargetItem.SetTag(DYNTAGS.AGGREGATE, true); 
            SelectionQuery.SchemaProperties.MyUserCredential.SetTag(DYNTAGS.AGGREGATE, true); 
            ScriptFunction.SchemaProperties.ParentScript.SetTag(DYNTAGS.AGGREGATE, true); 
            ScriptProxy.SchemaProperties.MyScript.SetTag(DYNTAGS.AGGREGATE, true); 
            TargetContainer.SchemaProperties.MyContainedTargets.SetTag(DYNTAGS.AGGREGATE, true); 
            TargetItem.SchemaProperties.MyDefaultUserCredential.SetTag(DYNTAGS.AGGREGATE, true); 
        } // end ExtensionPoint_SchemaDynTags() 

        /// <summary> 
        /// Schemas collected by Register() when the default tags are set.
        /// </summary> 
        static public ISchemaRegistry 
        ModelSchemaRegistry { get; private set; }

    } // end class 
} // end namespace
#endregion // end AUTO GENERATED
